/*
 * Supplies the expression engine's math as static helpers. Most forward directly to System.Math,
 * while the reciprocal, inverse-reciprocal and inverse hyperbolic functions are built from
 * logarithms, square roots and reciprocals. Out-of-domain arguments to those built functions
 * return NaN instead of throwing, and Factorial is the only method here that throws. Random draws
 * from one generator shared by every call.
 */
using System;

namespace Evmevan.StArc {

	public sealed class MathLib {

		private const string ERR_DOMAIN = 	"Domain Error: ";
		public const double PI = 3.1415926535897932384626433832795;
		public const double PIOVER2	= PI / 2;
		public const double PIOVER180 = PI / 180;
		public const double E = 2.7182818284590452353602874713527;

		/// <summary>
		/// Created once for the class, so successive Random() calls continue one sequence rather
		/// than reseeding each time.
		/// </summary>
		private static Random random = new Random();

		public static double Pow(double d, double p) { return Math.Pow(d, p); }
		public static double Ceiling(double d) { return Math.Ceiling(d); }
		/// <summary>
		/// Ln is the natural logarithm and Log below is base 10, so Ln(E) is 1 while Log(100) is 2.
		/// </summary>
		public static double Ln(double d) { return Math.Log(d); }
		public static double Log(double d) { return Math.Log10(d); }
		public static double Abs(double d) { return Math.Abs(d); }
		public static double Floor(double d) { return Math.Floor(d); }
		public static double Sqr(double d) { return d * d; }
		public static double Sqrt(double d) { return Math.Sqrt(d); }
		public static double Round(double d) { return Math.Round(d); }
		public static double Random() { return random.NextDouble(); }
		public static double Sin(double d) { return Math.Sin(d); }
		public static double Cos(double d) { return Math.Cos(d); }
		public static double Tan(double d) { return Math.Tan(d); }
		public static double Csc(double d) { return 1 / Math.Sin(d); }
		public static double Sec(double d) { return 1 / Math.Cos(d); }
		public static double Cot(double d) { return 1 / Math.Tan(d); }
		public static double Asin(double d) { return Math.Asin(d); }
		public static double Acos(double d) { return Math.Acos(d); }
		public static double Atan(double d) { return Math.Atan(d); }
		public static double Sinh(double d) { return Math.Sinh(d); }
		public static double Cosh(double d) { return Math.Cosh(d); }
		public static double Tanh(double d) { return Math.Tanh(d); }

		/// <summary>
		/// The product loop starts at 2, so 0 and 1 both give 1 and 5 gives 2*3*4*5 = 120; from 171
		/// upward the double passes its range and becomes infinity.
		/// </summary>
		public static double Factorial(int n) {
			if (n < 0) throw new StArcException(ERR_DOMAIN + "Factorial parameter < 0");
			double d = 1; for (int i=2; i <= n; i++) d *= i;
			return d;
		}

		public static double Acsc(double d) {
			// Outside [-1, 1] the identity acsc(x) = asin(1/x) applies, e.g. 2 gives asin(0.5) =
			// PI/6; the endpoints are returned exactly and the open interval between them gives
			// NaN.
			if (d < -1 || d > 1) return Math.Asin(1 / d);
			if (d == -1) return -PIOVER2;
			if (d == 1) return PIOVER2;
			return double.NaN;
		}

		public static double Asec(double d) {
			if (d < -1 || d > 1) return Math.Acos(1 / d);
			if (d == -1) return PI;
			if (d == 1) return 0;
			return double.NaN;
		}

		public static double Acot(double d) { return Math.Atan(1 / d); }

		/// <summary>
		/// Zero is answered with NaN rather than the infinity that 1/sinh(0) would give; Coth below
		/// does the same.
		/// </summary>
		public static double Csch(double d) { return d == 0 ? double.NaN : 1 / Math.Sinh(d); }

		public static double Sech(double d) { return 1 / Math.Cosh(d); }

		public static double Coth(double d) { return d == 0 ? double.NaN : 1 / Math.Tanh(d); }

		public static double Asinh(double d) { return Ln(d + Math.Sqrt(Sqr(d) + 1)); }
		
		public static double Acosh(double d) {
			return d >= 1 ? Math.Log(d + Math.Sqrt(Sqr(d) - 1)) : double.NaN;
		}
		
		public static double Atanh(double d) {
			return d > -1 && d < 1 ? 0.5 * Math.Log((1 + d)/(1 - d)) : double.NaN; 
		}

		public static double Acsch(double d) {
			// Uses ln(1/d + sqrt(1 + d²)/|d|); for d = 1 that is ln(1 + √2) ≈ 0.8814.
			return d != 0 ? Math.Log(1/d + Math.Sqrt(1 + Sqr(d)) / Math.Abs(d)) : double.NaN;
		}
		
		public static double Asech(double d) {
			return d > 0 && d <= 1 ? Math.Log((1 + Math.Sqrt(1 - Sqr(d))) / d) : double.NaN;
		}
		
		public static double Acoth(double d) {
			return (d < -1 || d > 1) ? 0.5 * Math.Log((d + 1)/(d - 1)) : double.NaN;
		}

		public static double ToRadians(double degrees) { return degrees * PIOVER180; }
		public static double ToDegrees(double radians) { return radians * 180 / PI; }
	}
}
