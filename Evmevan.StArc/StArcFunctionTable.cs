//
// StArcFunctionTable
//

using System;
using System.Collections.Generic;
using System.Xml;

namespace Evmevan.StArc
{
	/// <summary>
	/// Holds both system and user defined functions
	/// </summary>
	public class StArcFunctionTable
	{
		// Error Messages
		public const string ERR_UNDEFINED_FN = "Undefined Function: ";
		public const string ERR_DUPLICATE_FN = "Function already defined: ";
		public const string ERR_REMOVE_SYS_FN = "Can't remove a system function";
		public const string ERR_UNDEFINED_VAR = "Undefined variable: ";

		/// <summary>
		/// Enumeration to identify system functions
		/// </summary>
		public enum SystemFunctionID
		{
			/// <summary>
			/// Compiled OP_SYS operations carry these values as doubles, so renumbering changes
			/// what existing operation lists call.
			/// </summary>
			F_UNDEF = -1,	// Function is undefined
			F_SIN = 1, F_COS, F_TAN, F_ASIN, F_ACOS, F_ATAN,	// Trig
			F_ABS, F_LOG,	F_CEIL, F_FLOOR, F_ROUND, F_SQRT,	// Misc
			F_LN, F_CSC, F_SEC, F_COT, F_ACSC, F_ASEC, F_ACOT,	// More Trig
			F_FACT, F_POW,										// More misc
			F_SINH, F_COSH, F_TANH, F_CSCH, F_SECH, F_COTH,		// Hyperbolics
			F_ASINH, F_ACOSH, F_ATANH, F_ACSCH, F_ASECH, F_ACOTH,
			/// <summary>
			/// IsConstantFunction treats every member after F_GETF as a constant. New functions
			/// that take an operand must be inserted before F_GETF.
			/// </summary>
			F_GETV, F_PUTV,										// Functions for runtime calculation optimization
			F_GETF,												// (get variable [by index or by dynamic ref], put 
																// variable [by index or by dynamic ref], get function
																// [by index or dynamic ref])

			// Interpreted constants (for optimization)
#pragma warning disable 1591
			F_E,
			/// <summary>
			/// F_E and F_PI are constants and must stay after F_GETF.
			/// </summary>
			F_PI
#pragma warning restore 1591
		}

		// Static System Function table
		static Dictionary<string,SystemFunction> sysFunctions;

		// Instance user function table
		Dictionary<string,StArcFunction> userFunctions;

		// Instance user library table
		Dictionary<string,StArcFunctionLibrary> userLibraries;

		// Function Environment Variables
		Dictionary<string,StArcVariable> variables;

		// Angular mode
		bool isRadians;

		/// <summary>
		/// Maintains a cache of the complete system function table
		/// </summary>
		static StArcFunctionTable()
		{
			// Create the System function table
			sysFunctions = new Dictionary<string,SystemFunction>(64);
			// The system table is static and is built once, shared by every instance.
			CreateSystemFunctionTable();
		}

		/// <summary>
		/// Bind to the specified function search variable table
		/// </summary>
		/// <param name="variables">Default symbol table</param>
		public StArcFunctionTable(Dictionary<string,StArcVariable> variables)
		{
			this.variables = variables;
			userFunctions = new Dictionary<string,StArcFunction>(64);
			userLibraries = new Dictionary<string,StArcFunctionLibrary>(16);
			// New tables start in radian mode.
			isRadians = true;
		}

		/// <summary>
		/// Returns System function lookup table
		/// </summary>
		public Dictionary<string,SystemFunction> SystemFunctions
		{
			get { return sysFunctions; }
		}

		/// <summary>
		/// Returns User function lookup table
		/// </summary>
		public Dictionary<string,StArcFunction> UserFunctions
		{
			get { return userFunctions; }
		}

		public Dictionary<string,StArcFunctionLibrary> UserLibraries
		{
			get { return userLibraries; }
		}

		/// <summary>
		/// Variable table property
		/// </summary>
		public Dictionary<string,StArcVariable> Variables
		{
			get { return variables; }
		}

		/// <summary>
		/// Angular Mode Property
		/// </summary>
		public bool IsRadians
		{
			get { return isRadians; }
			set { isRadians = value; }
		}

		/// <summary>
		/// Return true if this is a System constant function (will not allow parameters)
		/// </summary>
		/// <param name="id">System function ID to test</param>
		/// <returns>Result</returns>
		public static bool IsConstantFunction(SystemFunctionID id)
		{
			// This depends on the enum order: F_E and F_PI are greater than F_GETF, and F_UNDEF
			// (-1) is not.
			return id > SystemFunctionID.F_GETF;
		}

		/// <summary>
		/// Get a reference to the system function by name
		/// </summary>
		/// <param name="name">Name of System Function</param>
		public static SystemFunction GetSystemFunction(string name)
		{
			// Search the system function table
			if (sysFunctions.ContainsKey(name))
				return sysFunctions[name];
			else
				return null;
		}

		/// <summary>
		/// Gets the function constant for a given system function name
		/// </summary>
		/// <param name="name">Name to retrieve result for</param>
		public static SystemFunctionID GetSystemFunctionID(string name)
		{
			SystemFunction function = GetSystemFunction(name);
			// Unknown names give F_UNDEF (-1), which the compiler tests with fnID < 0.
			return function == null ? SystemFunctionID.F_UNDEF : function.id;
		}

		/// <summary>
		/// Check for membership in either system or user function threads
		/// </summary>
		/// <param name="name">Function name</param>
		/// <returns>Whether or not the function exists</returns>
		public bool Contains(string name)
		{
			// User lookup goes through GetFunction, so the user table alone decides the second
			// half.
			return sysFunctions.ContainsKey(name) || GetFunction(name) != null;
		}

		/// <summary>
		/// Add a function to the table
		/// </summary>
		/// <param name="fn">Function to add</param>
		public void AddFunction(StArcFunction fn)
		{
			string name = fn.Name;

			// Throw a duplicate function exception if the name already exists
			if (sysFunctions.ContainsKey(name) || userFunctions.ContainsKey(name))
			{
				// A user function may neither reuse a system name nor replace an existing user
				// function.
				throw new StArcException(ERR_DUPLICATE_FN + name);
			}

			// Add user function
			userFunctions.Add(name, fn);

			// Check to see if the function belongs to a library
			StArcFunctionLibrary lib;

			// If library does not exist, autogenerate it
			if (!this.userLibraries.TryGetValue(fn.Library, out lib))
			{
				// Naming an unknown library creates an empty library of that name, so every user
				// function has a library entry.
				lib = new StArcFunctionLibrary(fn.Library);
				this.AddLibrary(lib);
			}
		}

		/// <summary>
		/// Remove a function from the table
		/// </summary>
		/// <param name="name">Function to remove</param>
		public bool RemoveFunction(string name)
		{
			// Removing a function leaves its library in place. System names are never in
			// userFunctions, so they return false.
			return userFunctions.Remove(name);
		}

		/// <summary>
		/// Get user function bindings
		/// </summary>
		/// <param name="name">Name of operation</param>
		/// <returns>Operation Binding by name</returns>
		public StArcFunction GetFunction(string name)
		{
			if (userFunctions.ContainsKey(name))
				return userFunctions[name];
			else
				return null;
		}

		/// <summary>
		/// Get the operation array
		/// </summary>
		/// <param name="name">Name of variable in environment</param>
		/// <returns>Operation array</returns>
		public StArcOperation[] GetFunctionOperations(string name)
		{
			return userFunctions.ContainsKey(name) ? userFunctions[name].Operations : null;
		}

		/// <summary>
		/// Delete all user function bindings in the environment
		/// </summary>
		public void DeleteAllFunctions()
		{
			userFunctions.Clear();
		}

		/// <summary>
		/// Add a library to the table
		/// </summary>
		/// <param name="lib">Library to add</param>
		public void AddLibrary(StArcFunctionLibrary lib)
		{
			// Only add the library if it doesn't exist already
			if (!userLibraries.ContainsKey(lib.Name))
			{
				// The library gets a back reference to this table. A second library with an
				// existing name is ignored without error.
				lib.FunctionTable = this;
				userLibraries.Add(lib.Name, lib);
			}
		}

		/// <summary>
		/// Gets a library by name
		/// </summary>
		/// <param name="name">Library to get</param>
		/// <returns>Library</returns>
		public StArcFunctionLibrary GetLibrary(string name)
		{
			return userLibraries.ContainsKey(name) ? userLibraries[name] : null;
		}

		/// <summary>
		/// Removes the library and related functions from the table
		/// </summary>
		/// <param name="name">Library to remove</param>
		public bool RemoveLibrary(string name)
		{
			StArcFunctionLibrary lib = GetLibrary(name);

			// Remove all functions that point to the library first
			if (lib != null)
			{
				// The values are copied first, because removing from the dictionary while
				// enumerating it throws InvalidOperationException.
				foreach (StArcFunction fn in new List<StArcFunction>(userFunctions.Values))
				{
					if (fn.Library == name)
						RemoveFunction(fn.Name);
				}
			}

			// Returns false when no library of that name exists.
			return userLibraries.Remove(name);
		}

		/// <summary>
		/// Evaluate the specified System function ID to a result
		/// </summary>
		/// <param name="id">System function id to evaluate</param>
		/// <param name="stack">Stack from which to evaluate operands</param>
		/// <returns>Result of system function</returns>
		public double CallSystemFunction(SystemFunctionID id, Stack<double> stack)
		{
			// Constants read nothing from the stack; every other function pops exactly one
			// operand, and F_POW pops two.
			double result = 0;
			double param;

			// Push Constant functions first
			if (IsConstantFunction(id))
			{
				// Do operation
				switch (id)
				{
					case SystemFunctionID.F_E:
						result = Math.E;
						break;

					case SystemFunctionID.F_PI:
						result = Math.PI;
						break;

					default:
						throw new StArcException(ERR_UNDEFINED_FN + id);
				}

				// Returning early keeps constants from touching the stack.
				return result;
			}

			// Get the operand off the stack
			param = stack.Pop();

			// Do operation
			switch (id)
			{
				case SystemFunctionID.F_SIN:	// SIN
					// In degree mode, trig input is converted first. sin(90) becomes Sin(π/2) = 1.
					result = MathLib.Sin(Param2Radians(param));
					break;

				case SystemFunctionID.F_COS:	// COS
					result = MathLib.Cos(Param2Radians(param));
					break;
					
				case SystemFunctionID.F_TAN:	// TAN
					result = MathLib.Tan(Param2Radians(param));
					break;
					
				case SystemFunctionID.F_ASIN:	// ASIN
					result = Radians2Result(MathLib.Asin(param));
					break;
					
				case SystemFunctionID.F_ACOS:	// ACOS
					result = Radians2Result(MathLib.Acos(param));
					break;
					
				case SystemFunctionID.F_ATAN:	// ATAN
					result = Radians2Result(MathLib.Atan(param));
					break;
					
				case SystemFunctionID.F_ABS:	// ABS
					result = MathLib.Abs(param);
					break;
					
				case SystemFunctionID.F_LOG:	// LOG
					result = MathLib.Log(param);
					break;
					
				case SystemFunctionID.F_CEIL:	// CEIL
					result = MathLib.Ceiling(param);
					break;
					
				case SystemFunctionID.F_FLOOR:	// FLOOR
					result = MathLib.Floor(param);
					break;
					
				case SystemFunctionID.F_ROUND:	// ROUND
					result = MathLib.Round(param);
					break;
					
				case SystemFunctionID.F_SQRT:	// SQRT
					result = MathLib.Sqrt(param);
					break;
					
				case SystemFunctionID.F_LN:	// LN
					result = MathLib.Ln(param);
					break;
					
				case SystemFunctionID.F_CSC:	// CSC
					result = MathLib.Csc(Param2Radians(param));
					break;
					
				case SystemFunctionID.F_SEC:	// SEC
					result = MathLib.Sec(Param2Radians(param));
					break;
					
				case SystemFunctionID.F_COT:	// COT
					result = MathLib.Cot(Param2Radians(param));
					break;
					
				case SystemFunctionID.F_ACSC:	// ACSC
					result = Radians2Result(MathLib.Acsc(param));
					break;
					
				case SystemFunctionID.F_ASEC:	// ASEC
					result = Radians2Result(MathLib.Asec(param));
					break;
					
				case SystemFunctionID.F_ACOT:	// ACOT
					result = Radians2Result(MathLib.Acot(param));
					break;
					
				case SystemFunctionID.F_FACT:	// FACT
					// The cast to int truncates toward zero. fact(4.7) computes 4! = 24.
					result = MathLib.Factorial((int)param);
					break;
					
				case SystemFunctionID.F_POW:	// POW
					// The exponent is on top of the stack and the base is below it. "2^3" pushes 2
					// then 3, giving Pow(2, 3) = 8.
					result = MathLib.Pow(stack.Pop(), param);
					break;
					
				case SystemFunctionID.F_SINH:	// SINH
					result = MathLib.Sinh(param);
					break;
					
				case SystemFunctionID.F_COSH:	// COSH
					result = MathLib.Cosh(param);
					break;
					
				case SystemFunctionID.F_TANH:	// TANH
					result = MathLib.Tanh(param);
					break;
					
				case SystemFunctionID.F_CSCH:	// CSCH
					result = MathLib.Csch(param);
					break;
					
				case SystemFunctionID.F_SECH:	// SECH
					result = MathLib.Sech(param);
					break;
					
				case SystemFunctionID.F_COTH:	// COTH
					result = MathLib.Coth(param);
					break;
					
				case SystemFunctionID.F_ASINH:	// ASINH
					result = MathLib.Asinh(param);
					break;
					
				case SystemFunctionID.F_ACOSH:	// ACOSH
					result = MathLib.Acosh(param);
					break;
					
				case SystemFunctionID.F_ATANH:	// ATANH
					result = MathLib.Atanh(param);
					break;
					
				case SystemFunctionID.F_ACSCH:	// ACSCH
					result = MathLib.Acsch(param);
					break;
					
				case SystemFunctionID.F_ASECH:	// ASECH
					result = MathLib.Asech(param);
					break;
					
				case SystemFunctionID.F_ACOTH:	// ACOTH
					result = MathLib.Acoth(param);
					break;

				default:
					throw new StArcException(ERR_UNDEFINED_FN + id);
			}
			
			return result;
		}

		/// <summary>
		/// Compile all the registered functions
		/// </summary>
		public void CompileFunctions(StArcFunctionCompiler compiler)
		{
			// Compile all defined functions (may be invalid due to initialization order)
			foreach (StArcFunction fn in userFunctions.Values)
			{
				// Only functions not yet valid are compiled, so calling this again does not
				// recompile.
				if (!fn.IsValid)
					compiler.CompileFunction(fn);
			}
		}

		/// <summary>
		/// Perform the conversion
		/// </summary>
		/// <param name="param">Value to convert</param>
		/// <returns>Possibly converted value</returns>
		double Param2Radians(double param)
		{
			// Degrees are converted to radians only when degree mode is on; otherwise the value
			// passes through unchanged.
			if (!isRadians)
			{
				return MathLib.ToRadians(param);
			} 
			else 
			{
				return param;
			}
		}

		/// <summary>
		/// Perform the conversion back
		/// </summary>
		/// <param name="result">Angle in radians</param>
		/// <returns>Possibly converted angle</returns>
		double Radians2Result(double result)
		{
			// Inverse trig results are given in degrees only when degree mode is on.
			if (!isRadians)
			{
				return MathLib.ToDegrees(result);
			}
			else
			{
				return result;
			}
		}

		/// <summary>
		/// Create the System function table
		/// </summary>
		static void CreateSystemFunctionTable()
		{
			// Constants
			sysFunctions.Add("e",		new SystemFunction("e", SystemFunctionID.F_E, "Natural Logarithm Base"));
			// The dictionary key is what the tokenizer and compiler match on. The name passed to
			// SystemFunction is stored separately.
			sysFunctions.Add("pi",		new SystemFunction("pi", SystemFunctionID.F_PI, "PI Constant"));

			// Operation List - order here doesn't matter
			sysFunctions.Add("abs",		new SystemFunction("abs", SystemFunctionID.F_ABS, "Absolute Value"));
			sysFunctions.Add("acos",	new SystemFunction("acos", SystemFunctionID.F_ACOS, "Arc Cosine"));
			sysFunctions.Add("acosh",	new SystemFunction("acosh", SystemFunctionID.F_ACOSH, "Arc Cosine Hyperbolic"));
			sysFunctions.Add("acot",	new SystemFunction("acot", SystemFunctionID.F_ACOT, "Arc Cotangent"));
			sysFunctions.Add("acoth",	new SystemFunction("acoth", SystemFunctionID.F_ACOTH, "Arc Cotangent Hyperbolic"));
			sysFunctions.Add("acsc",	new SystemFunction("acsc", SystemFunctionID.F_ACSC, "Arc Cosecant"));
			sysFunctions.Add("acsch",	new SystemFunction("acsch", SystemFunctionID.F_ACSCH, "Arc Cosecant Hyperbolic"));
			sysFunctions.Add("asec",	new SystemFunction("asec", SystemFunctionID.F_ASEC, "Arc Secant"));
			sysFunctions.Add("asech",	new SystemFunction("asech", SystemFunctionID.F_ASECH, "Arc Secant Hyperbolic"));
			sysFunctions.Add("asin",	new SystemFunction("asin", SystemFunctionID.F_ASIN, "Arc Sine"));
			sysFunctions.Add("asinh",	new SystemFunction("asinh", SystemFunctionID.F_ASINH, "Arc Sine Hyperbolic"));
			sysFunctions.Add("atan",	new SystemFunction("atan", SystemFunctionID.F_ATAN, "Arc Tangent"));
			sysFunctions.Add("atanh",	new SystemFunction("atanh", SystemFunctionID.F_ATANH, "Arc Tangent Hyperbolic"));
			sysFunctions.Add("ceil",	new SystemFunction("ceil", SystemFunctionID.F_CEIL, "Ceiling"));
			sysFunctions.Add("cos",		new SystemFunction("cos", SystemFunctionID.F_COS, "Cosine"));
			sysFunctions.Add("cosh",	new SystemFunction("cosh", SystemFunctionID.F_COSH, "Cosine Hyperbolic"));
			sysFunctions.Add("cot",		new SystemFunction("cot", SystemFunctionID.F_COT, "Cotangent"));
			sysFunctions.Add("coth",	new SystemFunction("coth", SystemFunctionID.F_COTH, "Cotangent Hyperbolic"));
			sysFunctions.Add("csc",		new SystemFunction("csc", SystemFunctionID.F_CSC, "Cosecant"));
			sysFunctions.Add("csch",	new SystemFunction("csch", SystemFunctionID.F_CSCH, "Cosecant Hyperbolic"));
			sysFunctions.Add("fact",	new SystemFunction("fact", SystemFunctionID.F_FACT, "Factorial"));
			sysFunctions.Add("floor",	new SystemFunction("floor", SystemFunctionID.F_FLOOR, "Floor"));
			sysFunctions.Add("log",		new SystemFunction("log", SystemFunctionID.F_LOG, "Logarithm (base 10)"));
			sysFunctions.Add("ln",		new SystemFunction("ln", SystemFunctionID.F_LN, "Natural Logarithm"));
			sysFunctions.Add("round",	new SystemFunction("round", SystemFunctionID.F_ROUND, "Round"));
			sysFunctions.Add("sec",		new SystemFunction("sec", SystemFunctionID.F_SEC, "Secant"));
			sysFunctions.Add("sech",	new SystemFunction("sech", SystemFunctionID.F_SECH, "Secant Hyperbolic"));
			sysFunctions.Add("sin",		new SystemFunction("sin", SystemFunctionID.F_SIN, "Sine"));
			sysFunctions.Add("sinh",	new SystemFunction("sinh", SystemFunctionID.F_SINH, "Sine Hyperbolic"));
			sysFunctions.Add("sqrt",	new SystemFunction("sqrt", SystemFunctionID.F_SQRT, "Square Root"));
			sysFunctions.Add("tan",		new SystemFunction("tan", SystemFunctionID.F_TAN, "Tangent"));
			sysFunctions.Add("tanh",	new SystemFunction("tanh", SystemFunctionID.F_TANH, "Tangent Hyperbolic"));
		}

		/// <summary>
		/// Allows the export of the whole function registry
		/// </summary>
		/// <param name="xml">XmlDocument to save to</param>
		public void ToXml(XmlTextWriter xml)
		{
			// Save User Libraries
			xml.WriteStartElement("function-libraries");
			// Only libraries are written here, not functions or variables.
			foreach (StArcFunctionLibrary lib in this.UserLibraries.Values)
			{
				lib.ToXml(xml);
			}
			xml.WriteEndElement(); // </function-libraries>
		}

		/// <summary>
		/// Serialize sections from XML
		/// </summary>
		/// <param name="xml">XML document to load from</param>
		public void FromXml(XmlElement xml)
		{
			if (xml.Name == "function-libraries")
			{
				// Every child is cast to XmlElement. Text, whitespace or comment nodes in this
				// element throw InvalidCastException.
				foreach (XmlElement node in xml.ChildNodes)
				{
					if (node.Name == "library")
					{
						// Each library is built from its element with this table passed in. A name
						// already present is dropped by AddLibrary.
						StArcFunctionLibrary lib = new StArcFunctionLibrary(node, this);
						this.AddLibrary(lib);
					} 
					else 
					{
						throw new StArcException("Invalid element: " + node.Name);
					}
				}
			}
			else 
			{
				// Only a <function-libraries> root is accepted.
				throw new StArcException("Invalid element: " + xml.Name);
			}
		}
	}
}
