using System;
using System.Timers;

namespace DuckEmulator.Security
{
    /// <summary>
    /// Class SecurityRandom.
    /// </summary>
    /// <seealso cref="System.Random" />
    class SecurityRandom : Random
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SecurityRandom"/> class.
        /// </summary>
        internal SecurityRandom()
        {

        }

        /// <summary>
        /// Returns a random number across the whole signed range.
        /// </summary>
        /// <returns>A 32-bit signed integer greater than or equal to <see cref="F:System.Int32.MinValue"/> and less than <see cref="F:System.Int32.MaxValue"/>.</returns>
        /// <filterpriority>1</filterpriority>
        public override int Next()
        {
            // The full range is drawn from Random.Next(min, max), so the result can be negative,
            // and int.MaxValue itself is never returned.
            return base.Next(int.MinValue,int.MaxValue);
        }

        /// <summary>
        /// Returns a non-negative random number less than the specified maximum.
        /// </summary>
        /// <param name="maxValue">The exclusive upper bound of the random number to be generated. <paramref name="maxValue"/> must be greater than or equal to zero.</param>
        /// <returns>
        /// A 32-bit signed integer greater than or equal to zero, and less than <paramref name="maxValue"/>; that is, the range of return values ordinarily includes zero but not <paramref name="maxValue"/>. However, if <paramref name="maxValue"/> equals zero, <paramref name="maxValue"/> is returned.
        /// </returns>
        /// <exception cref="T:System.ArgumentOutOfRangeException">
        /// <paramref name="maxValue"/> is less than zero.
        /// </exception>
        /// <filterpriority>1</filterpriority>
        public override int Next(int maxValue)
        {
            // This override only forwards to Random, so the maxValue rules documented above come
            // straight from the base class.
            return base.Next(maxValue);
        }

        /// <summary>
        /// Returns a random number within a specified range.
        /// </summary>
        /// <param name="minValue">The inclusive lower bound of the random number returned.</param>
        /// <param name="maxValue">The exclusive upper bound of the random number returned. <paramref name="maxValue"/> must be greater than or equal to <paramref name="minValue"/>.</param>
        /// <returns>
        /// A 32-bit signed integer greater than or equal to <paramref name="minValue"/> and less than <paramref name="maxValue"/>; that is, the range of return values includes <paramref name="minValue"/> but not <paramref name="maxValue"/>. If <paramref name="minValue"/> equals <paramref name="maxValue"/>, <paramref name="minValue"/> is returned.
        /// </returns>
        /// <exception cref="T:System.ArgumentOutOfRangeException">
        /// <paramref name="minValue"/> is greater than <paramref name="maxValue"/>.
        /// </exception>
        /// <filterpriority>1</filterpriority>
        public override int Next(int minValue, int maxValue)
        {
            // Forwards to the base class. The half-open range [minValue, maxValue) and the
            // exception rule are those of System.Random.
            return base.Next(minValue, maxValue);
        }

        /// <summary>
        /// Returns a random number between 0.0 and 1.0.
        /// </summary>
        /// <returns>
        /// A double-precision floating point number that is greater than or equal to 0.0, and less than 1.0.
        /// </returns>
        /// <filterpriority>1</filterpriority>
        protected override double Sample()
        {
            // Sample is not changed, so every Next overload and NextDouble share System.Random's
            // sequence.
            return base.Sample();
        }

        /// <summary>
        /// Fills the elements of a specified array of bytes with random numbers.
        /// </summary>
        /// <param name="buffer">An array of bytes to contain random numbers.</param>
        /// <exception cref="T:System.ArgumentNullException">
        /// <paramref name="buffer"/> is null.
        /// </exception>
        /// <filterpriority>1</filterpriority>
        public override void NextBytes(byte[] buffer)
        {
            // Forwards to the base class, so a null buffer throws ArgumentNullException there.
            base.NextBytes(buffer);
        }
    }
}
