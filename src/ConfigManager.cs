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
								// The key ends at the first '='; the rest of the line, any '='
								// included, is the value. A repeated key keeps its last value.
								string[] Split = Line.Split (new char[] {
									'='
								}, 2);
								KeyVals [Split [0]] = Split [1];
							}
						}
					}
				}
			}
		}
	}
}
