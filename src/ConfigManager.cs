using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DuckEmulator
{
	namespace HabboHotel
	{
		namespace Inside
		{
			namespace Core
			{
				class ConfigManager
				{
					internal Dictionary<string, string> KeyVals;
					internal readonly string Path = "settings.ini";

					internal ConfigManager()
					{
						LoadData();
					}

					internal bool CheckFile {
						get { return File.Exists (Path); }
					}

					/// <summary>
					/// A missing file leaves the dictionary empty rather than failing.
					/// </summary>
					internal void LoadData()
					{
						KeyVals = new Dictionary<string, string> ();
						if (!CheckFile)
							return;

						foreach (string Line in File.ReadAllLines(Path).ToList()) 
						{
							if (Line.Contains ('=')) 
							{
								// Only the text before the first '=' and the text between the
								// first and second '=' are kept, so a value containing '=' is cut
								// short. A repeated key throws from Add.
								string[] Split = Line.Split (new char[] {
									'='
								});
								KeyVals.Add (Split [0], Split [1]);
							}
						}
					}
				}
			}
		}
	}
}
