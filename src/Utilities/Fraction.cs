/*
 * Represents a rational number reduced to lowest terms with the sign carried by the numerator;
 * equality and hashing use those normalized parts, so 2/4 equals 1/2. From(double) approximates a
 * value to within 1e-9 using a mediant search between 0/1 and 1/1 on the fractional part.
 * SimulationManager relies on this to turn a per-second rate into whole readers per whole seconds.
 */
using System;

namespace flooding_simulator.Utilities
{
    class Fraction
    {
        public long Numerator { get; }

        public long Denominator { get; }

        private static readonly double EPS = 0.000000001;

        /// <summary>
        /// The result is negative when exactly one input is negative, so (-2, 4) reduces to 1/2 and
        /// then becomes -1/2. With (0, 0), GCD returns 0 and the division throws.
        /// </summary>
        private Fraction(long numerator, long denominator)
        {
            bool negativeFraction = numerator < 0 ^ denominator < 0;
            numerator = Math.Abs(numerator);
            denominator = Math.Abs(denominator);
            long gcd = GCD(numerator, denominator);
            Numerator = numerator / gcd;
            Denominator = denominator / gcd;
            Numerator *= negativeFraction ? -1 : 1;
        }

        public override string ToString()
        {
            return Numerator + "/" + Denominator;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Fraction);
        }

        public bool Equals(Fraction f)
        {
            return f != null &&
                   Numerator == f.Numerator &&
                   Denominator == f.Denominator;
        }

        public override int GetHashCode()
        {
            var hashCode = -1534900553;
            hashCode = hashCode * -1521134295 + Numerator.GetHashCode();
            hashCode = hashCode * -1521134295 + Denominator.GetHashCode();
            return hashCode;
        }

        public static Fraction From(long numerator, long denominator)
        {
            return new Fraction(numerator, denominator);
        }

        public static Fraction From(double value)
        {
            bool negativeValue = value < 0;
            value = Math.Abs(value);

            double floor = Math.Floor(value);
            double residue = value - floor;

            // Values within EPS of an integer return immediately, so 3.0000000001 becomes 3/1.
            if (residue < EPS)
            {
                return From((long)floor, negativeValue ? -1 : 1);
            }
            if (1.0 - residue < EPS)
            {
                return From((long)floor + 1, negativeValue ? -1 : 1);
            }

            long numerL = 0;
            long denomL = 1;
            long numerU = 1;
            long denomU = 1;
            long numerMid;
            long denomMid;

            // Each step takes the mediant of the bounds, which always lies strictly between them.
            // The mediant replaces the upper bound if it is above the residue and the lower bound
            // if it is below, and it is returned once it is within EPS. For a residue of 0.375,
            // the steps go 1/2 (too high), 1/3 (too low), 2/5 (too high), then 3/8 matches. The
            // number of steps grows with the resulting denominator, so 0.05 takes 19 steps to
            // reach 1/20.
            while (true)
            {
                numerMid = numerL + numerU;
                denomMid = denomL + denomU;

                if (denomMid * (residue + EPS) < numerMid)
                {
                    numerU = numerMid;
                    denomU = denomMid;
                }
                else if (numerMid < (residue - EPS) * denomMid)
                {
                    numerL = numerMid;
                    denomL = denomMid;
                }
                else
                {
                    // Adds back the integer part, so 2.375 gives 2*8 + 3 over 8, which is 19/8.
                    return From((long)floor * denomMid + numerMid, denomMid * (negativeValue ? -1 : 1));
                }
            }
        }

        /// <summary>
        /// This is Euclid's algorithm: GCD(x, 0) returns x, and GCD(0, 0) returns 0.
        /// </summary>
        public static long GCD(long op1, long op2)
        {
            long tmp;

            while (op2 != 0)
            {
                tmp = op1 % op2;
                op1 = op2;
                op2 = tmp;
            }

            return op1;
        }
    }
}
