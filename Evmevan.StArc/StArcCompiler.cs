//
// StArcCompiler
//

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace Evmevan.StArc
{
	/// <summary>
	/// Syntax:
	/// 
	///	 assign := expr
	///  expr := eval_separator
	///  eval_separator := eval_relational
	///  eval_relational := eval_add_sub [ (equal|not_equal|lesser|lesser_equal|greater|greater_equal) eval_add_sub]
	///	 eval_add_sub := eval_mult_div [ (+|-) eval_mult_div]
	///	 eval_mult_div := eval_negate [ (*|/) eval_negate]
	///	 eval_negate := { +|- } eval_exponent
	///	 eval_exponent := eval_parens [ ^ eval_parens ]
	///	 eval_parens := ( assign ) | atom
	///	 atom := number | variable | function [ ( assign {, assign} ) ]
	/// </summary>
	public class StArcCompiler
	{
		/// <summary>
		/// Levels are ordered and tested with &gt;=, so each level also allows what the lower ones
		/// allow. For example, ERR_LVL_FNCT also accepts undefined variables.
		/// </summary>
		public enum ErrorLevelEnum 
		{
			ERR_LVL_NONE,		// Throw exception on any error
			ERR_LVL_FN_COLL,	// Initialization has auto variable logic on functions, can allow them to be undefined initially, do not complain later
			ERR_LVL_VAR,		// Allow undefined variables to be made on the fly (adds future binding overhead to processor but allows for one-time evaluations)
			ERR_LVL_FNCT,		// Allow undefined functions to be made on the fly (defaulting function pointer to end of operation array)
			ERR_LVL_MAX			// Upper bound; every real level is below it
		}

		// Error Messages
		protected const string ERR_SYNTAX = "Syntax Error";
		protected const string ERR_PARENS = "Unbalanced Parens";
		protected const string ERR_UNDEFINED_VAR = "Undefined variable: ";
		protected const string ERR_FUNC_FORMAT = "Invalid function format: ";
		protected const string ERR_UNDEFINED_FUNC = "Undefined function: ";
		protected const string ERR_PARAM_COUNT = "Invalid number of function parameters";
		protected const string ERR_INVALID_IDENTIFIER = "Invalid identifier: ";
		protected const string ERR_RESERVED_NAME = "Illegal use of reserved name: ";

		// Delimeter Chars
		protected const string DELIMETERS = " +-/*%^=()<>,";

		// Represents the null character
		protected const string NULL_STRING = "\0";

		// Function table
		protected StArcFunctionTable functions;

		// Variable table
		protected Dictionary<string,StArcVariable> variables;

		// Result list
		protected List<StArcOperation> resultList;

		// Tokenizer
		protected StArcTokenizer tokens;

		// Current Token
		protected string token;

		// Current Token Type
		protected StArcTokenizer.TokenTypeEnum tokenType;

		// Handle implicit $a * $b behavior
		protected bool implicitMultiply;

		// Error Level
		protected ErrorLevelEnum errorLevel;

		// Error messages
		protected List<string> errorMessages;

		// Remaining function parameter count
		private int paramCount;

		/// <summary>
		/// Constructor
		/// Calls constructor with default error level ERR_LVL_NONE
		/// </summary>
		/// <param name="fns">Function Table</param>
		/// <param name="vars">Variable List</param>
		public StArcCompiler(StArcFunctionTable fns, Dictionary<string,StArcVariable> vars) : this(fns, vars, ErrorLevelEnum.ERR_LVL_NONE) {}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="fns">Function Table</param>
		/// <param name="vars">Variable Table</param>
		/// <param name="errLevel">Error Level</param>
		public StArcCompiler(StArcFunctionTable fns, Dictionary<string,StArcVariable> vars, ErrorLevelEnum errLevel)
		{
			// Save function table
			functions = fns;

			// Save Variable Table
			variables = vars;

			// Save error level
			errorLevel = errLevel;

			// Create error message list
			errorMessages = new List<string>();

			// Create result list
			resultList = new List<StArcOperation>();
		}

		/// <summary>
		/// Error Level Property
		/// </summary>
		public ErrorLevelEnum ErrorLevel
		{
			// A new level affects only compilations that start after it is set.
			get { return errorLevel; }
			set { errorLevel = value; }
		}

		/// <summary>
		/// Error Message Property
		/// </summary>
		public List<string> ErrorMessages
		{
			// This list is cleared at the start of every Compile(string) call.
			get { return errorMessages; }
		}

		/// <summary>
		/// Compile the expression
		/// </summary>
		/// <param name="expression"></param>
		public List<StArcOperation> Compile(string expression)
		{
			// Clear the result List
			resultList.Clear();

			// Clear error messages
			errorMessages.Clear();

			// Perform compilation
			return Compile(new StArcTokenizer(expression, functions));
		}

		/// <summary>
		/// Modified version of Compile for the math processor
		/// </summary>
		/// <param name="tokenizer"></param>
		/// <returns></returns>
		protected List<StArcOperation> Compile(StArcTokenizer tokenizer)
		{
			// Remember the tokenizer
			tokens = tokenizer;

			// Clear parameter counter
			paramCount = 0;

			// Clear implicit multiply flag
			implicitMultiply = false;

			// Promote to first token
			GetNextToken();

			// Check for empty string
			if (token != NULL_STRING)
			{
				// Evaluate assignments
				EvalAssign();

				// Check for syntax error
				if (token != NULL_STRING)
				{
					// Parsing stops at the first token that fits no rule, so anything left over is
					// an error. For example, "1 2" parses "1" and then stops at "2".
					FatalError(ERR_SYNTAX, 0);
				}

				// Add a return operation
				resultList.Add(new StArcOperation(StArcProcessor.OperationCode.OP_RET));
			}

			// The same list instance is reused and cleared on the next Compile, so callers must
			// copy it to keep it. An empty expression returns an empty list with no OP_RET.
			return resultList;
		}

		/// <summary>
		/// Evaluate an assignment
		/// </summary>
		protected virtual void EvalAssign()
		{
			// Only parse if the tokenstream has a next item and the current token is a variable
			if (tokens.HasNext() && tokenType == StArcTokenizer.TokenTypeEnum.VARIABLE)
			{
				// HasNext is needed so a lone variable is not consumed by the "=" lookahead.
				StArcTokenizer.TokenTypeEnum tt;
				string t;

				// Store the variable name and type temporarily
				t = token;
				tt = tokenType;

				// Get the next token to see if it's an assignment
				GetNextToken();

				// Check for "="
				if (token != "=")
				{
					// Put back the token
					PutbackToken();

					// Not an assignment, remember the variable
					token = t;
					// The variable token must be restored after the putback, so that EvalSeparator
					// starts on it again.
					tokenType = tt;
				}
				else if (IsReservedName(t))
				{
					// Reserved names are rejected only as assignment targets; reading them is not
					// checked here.
					FatalError(ERR_RESERVED_NAME + t, 0);
				}
				else
				{
					// This is an assignment
					// Get the first token from the statement
					GetNextToken();

					// Evaluate the assignment
					EvalSeparator();

					// Output store operation
					resultList.Add(new StArcOperationString(StArcProcessor.OperationCode.OP_STORE, t));

					// Finished
					return;
				}
			}

			// No assignment, just evaluate
			EvalSeparator();
		}

		/// <summary>
		/// Evaluate function seperator ','
		/// </summary>
		protected void EvalSeparator()
		{
			// Evaluate first parameter
			EvalRelational();

			// Check for separator
			while (token[0] == ',')
			{
				// If still have params then parse the next one
				if (--paramCount >= 0)
				{
					// paramCount holds how many more commas the current call may take. A
					// 3-parameter function starts at 2, and "f(a,b,c)" ends at 0. Outside any call
					// it is 0, so a bare comma is an error.
					GetNextToken();
					EvalRelational();
				}
				else
				{
					// Too many params
					FatalError(ERR_PARAM_COUNT, 0);
				}
			}
		}

		/// <summary>
		/// Evaluate relational operators
		/// </summary>
		protected void EvalRelational()
		{
			// Evaluate value on left
			EvalAddSub();

			// Check for a relational operator
			while (token[0] == '<' || token[0] == '>' || token[0] == '=')
			{
				// Save the operator char
				char op = token[0];

				// Two-character operators such as "<=" carry their second char here; a single-char
				// operator gets '\0'.
				char subOp = token.Length > 1 ? token[1] : NULL_STRING[0];

				// Get the next parameter
				GetNextToken();

				// Evaluate the second param
				EvalAddSub();

				// Determine which relational operator to use
				switch (op)
				{
					// Both operands are emitted before the operator (postfix). "a<>b" becomes
					// FETCH a, FETCH b, OP_NEQ.
					case '<':
						switch (subOp)
						{
							case '>':	// Not equal ("<>")
								resultList.Add(new StArcOperation(StArcProcessor.OperationCode.OP_NEQ));
								break;

							case '=':	// Less or equal ("<=")
								resultList.Add(new StArcOperation(StArcProcessor.OperationCode.OP_LTE));
								break;

							default:	// Less than ("<")
								resultList.Add(new StArcOperation(StArcProcessor.OperationCode.OP_LT));
								break;
						}
						break;

					case '>':
						if (subOp == '=')
						{
							// Greater than or equal (">=")
							resultList.Add(new StArcOperation(StArcProcessor.OperationCode.OP_GTE));
						}
						else
						{
							// Greater than (">")
							resultList.Add(new StArcOperation(StArcProcessor.OperationCode.OP_GT));
						}
						break;

					// A single '=' is no operator here; assignments are handled in EvalAssign.
					case '=':
						if (subOp == '=')
						{
							// Equal ("==")
							resultList.Add(new StArcOperation(StArcProcessor.OperationCode.OP_EQ));
						}
						else FatalError(ERR_SYNTAX, 0);
						break;
				}
			}
		}

		/// <summary>
		/// Evaluate Request for Add or Subtract
		/// </summary>
		protected void EvalAddSub()
		{
			// Evaluate mult div
			EvalMulDiv();

			// Add or subtract the terms
			while (token[0] == '+' || token[0] == '-')
			{
				char op;

				// Save the operator char
				op = token[0];

				// Get the next token
				GetNextToken();

				// Evaluate the mult div
				EvalMulDiv();

				// The operator is emitted after each right operand, so chains are
				// left-associative. "5-2-1" becomes PUSH 5, PUSH 2, SUB, PUSH 1, SUB, which gives
				// 2.
				switch (op)
				{
					case '-':
						resultList.Add(new StArcOperation(StArcProcessor.OperationCode.OP_SUB));
						break;

					case '+':
						resultList.Add(new StArcOperation(StArcProcessor.OperationCode.OP_ADD));
						break;
				}
			}
		}

		/// <summary>
		/// Evaluate mult, div or mod
		/// </summary>
		protected void EvalMulDiv()
		{
			// Evaluate the negate
			EvalNegate();

			// Check for mult or div operation
			while (token[0] == '*' || token[0] == '/' || token[0] == '%')
			{
				char op;

				// Save the operator char
				op = token[0];

				// Get the next word
				GetNextToken();

				// Evaluate the negate
				EvalNegate();

				// The same postfix order applies here. "6/3*2" becomes 6, 3, DIV, 2, MUL, which
				// gives 4.
				switch (op)
				{
					case '*':
						resultList.Add(new StArcOperation(StArcProcessor.OperationCode.OP_MUL));
						break;

					case '/':
						resultList.Add(new StArcOperation(StArcProcessor.OperationCode.OP_DIV));
						break;

					case '%':
						resultList.Add(new StArcOperation(StArcProcessor.OperationCode.OP_MOD));
						break;
				}
			}
		}

		/// <summary>
		/// Evaluate unary +/-
		/// </summary>
		protected void EvalNegate()
		{
			// '\0' means no sign was seen.
			char op = NULL_STRING[0];

			// Check for a unary sign
			if (tokenType == StArcTokenizer.TokenTypeEnum.DELIMITER && token[0] == '+' || token[0] == '-')
			{
				// Save the operator char
				op = token[0];

				// Get the next token
				GetNextToken();
			}

			// Check for exponent and continue evaluation otherwise
			EvalExponent();

			// Negate if necessary
			if (op == '-')
			{
				// Negation is emitted as a multiply by -1 after the operand. "-3" becomes PUSH 3,
				// PUSH -1, MUL.
				resultList.Add(new StArcOperationDouble(StArcProcessor.OperationCode.OP_PUSH, -1.0));
				resultList.Add(new StArcOperation(StArcProcessor.OperationCode.OP_MUL));
			}
		}

		/// <summary>
		/// Evaluate exponent request
		/// </summary>
		protected void EvalExponent()
		{
			// Evaluate a function param pair
			EvalParens();

			// Check for exponent request
			while (token[0] == '^')
			{
				// Get the next token
				GetNextToken();

				// A leading minus in an exponent goes through EvalNegate. "a^-2" becomes FETCH a,
				// PUSH 2, PUSH -1, MUL, then F_POW.
				if (tokenType == StArcTokenizer.TokenTypeEnum.DELIMITER && token[0] == '-')
				{
					EvalNegate();
				}
				// (fix for a^-2 == 1/a^2)
				else
				{
					// The loop applies powers left to right. "2^3^2" gives (2^3)^2 = 64.
					EvalParens();
				}

				// Push the function call onto the stack
				resultList.Add(new StArcOperationDouble(StArcProcessor.OperationCode.OP_SYS, (double)StArcFunctionTable.SystemFunctionID.F_POW));
			}
		}

		/// <summary>
		/// Evauate parentheses groups
		/// </summary>
		protected void EvalParens()
		{
			// Check for paren
			if (token[0] == '(')
			{
				// Evaluate the parens group
				GetNextToken();
				// Empty parens "()" emit nothing and just skip past the ')'.
				if (token[0] != ')')
				{
					// EvalAssign is used inside parens, so a group may hold an assignment or a
					// comma-separated list. This is how function arguments are parsed.
					EvalAssign();
					if (token[0] != ')')
					{
						FatalError(ERR_PARENS, 0);
					}
				}

				// Get the next token
				GetNextToken();
				return;
			}

			Atom();
		}

		/// <summary>
		/// Evaluate numbers functions and variables
		/// </summary>
		protected void Atom()
		{
			switch (tokenType)
			{
				case StArcTokenizer.TokenTypeEnum.VARIABLE:	// Is a variable
					// Names starting with '$' are fetched without checking the variable table.
					if(token[0] == '$')
					{
						// Is an anonymous variable
						resultList.Add(new StArcOperationString(StArcProcessor.OperationCode.OP_FETCH, token));
						GetNextToken();
					} 
					else 
					{
						// Below ERR_LVL_VAR, a named variable must already exist in the table at
						// compile time.
						if (errorLevel >= ErrorLevelEnum.ERR_LVL_VAR || variables.ContainsKey(token))
						{
							// Is a named variable
							resultList.Add(new StArcOperationString(StArcProcessor.OperationCode.OP_FETCH, token));
							GetNextToken();
						}
						else
						{
							FatalError(ERR_UNDEFINED_VAR + token, 0);
						}
					}
					break;

				case StArcTokenizer.TokenTypeEnum.NUMBER:	// Is a double
					resultList.Add(new StArcOperationDouble(StArcProcessor.OperationCode.OP_PUSH, Convert.ToDouble(token, CultureInfo.InvariantCulture)));
					GetNextToken();
					break;

				case StArcTokenizer.TokenTypeEnum.FUNCTION:	// Is a function
				{
					string fnToken = token;
					// System names are looked up first, and the user table is consulted only when
					// the name is not a system function. So a system name always wins.
					int fnID = (int)StArcFunctionTable.GetSystemFunctionID(token);
					StArcFunction fn = fnID < 0 ? functions.GetFunction(token) : null;
					int saveCount;

					// At ERR_LVL_FNCT an unknown name compiles with fn null. It then takes a
					// single argument and skips the too-few-parameters check.
					if (errorLevel >= ErrorLevelEnum.ERR_LVL_FNCT || fnID >= 0 || fn != null) // System functions or defined user functions
					{
						// Get the next token
						GetNextToken();

						// Handle parameterized functions first
						if (token[0] == '(')
						{
							// Remember the old counter if recursive function calls were made
							saveCount = paramCount;

							// Handle System function param parsing slightly diff from math functions
							if (fnID >= 0)
							{
								// A system function is allowed no commas, so it takes exactly one
								// parenthesized argument. A user function allows ParamCount - 1
								// commas, and a zero-parameter function must be written as
								// "name()".
								paramCount = 0;

								// Evaluate the function
								EvalParens();

								// Push the function call onto the stack
								resultList.Add(new StArcOperationDouble(StArcProcessor.OperationCode.OP_SYS, fnID));
							}
							else
							{
								// Initialize the counter
								paramCount = fn != null ? fn.ParamCount - 1 : 0;

								// Check for No-Params
								if (paramCount < 0)
								{
									// Get next token and make sure it's a close paren
									GetNextToken();
									// A user function with zero parameters must be followed
									// directly by ')'.
									if (token[0] != ')')
									{
										throw new StArcException(ERR_PARAM_COUNT);
									}

									// Promote past the close paren
									GetNextToken();
								}
								else
								{
									// Eval the parameters
									EvalParens();
								}

								// Push the function call onto the stack
								resultList.Add(new StArcOperationString(StArcProcessor.OperationCode.OP_JSR, fnToken));
							}

							// Test for too few params
							if (fn != null && paramCount > 0)
							{
								// Leftover allowance means fewer arguments than declared. A
								// 3-parameter function written "f(a)" leaves 2.
								FatalError(ERR_PARAM_COUNT, 0);
							}

							// Restore the old counter if recursive function calls were made
							paramCount = saveCount;
						} 
						else 
						{
							// If not parameterized, check to see if function is defined to have no params
							if (fn != null && fn.ParamCount == 0 || StArcFunctionTable.IsConstantFunction((StArcFunctionTable.SystemFunctionID)fnID))
							{
								// Handle System function param parsing slightly diff from math functions
								if (fnID >= 0)
								{
									// Just push a system function call onto the stack
									resultList.Add(new StArcOperationDouble(StArcProcessor.OperationCode.OP_SYS, fnID));
								}
								else
								{
									// Just push a function call onto the stack
									resultList.Add(new StArcOperationString(StArcProcessor.OperationCode.OP_JSR, fnToken));
								}
							} 
							else // Error 
							{
								// A name with no "(" is accepted only for constants and
								// zero-parameter user functions. A bare "sin" ends up here.
								FatalError(ERR_FUNC_FORMAT + fnToken, 0);
							}
						}
					}
					else
					{
						// Unknown
						FatalError(ERR_UNDEFINED_FUNC + fnToken, 0);
					}
					break;
				}

				default:
					FatalError(ERR_SYNTAX, 0);
					break;
			}
		}

		/// <summary>
		/// Get the next token in the stream
		/// </summary>
		protected void GetNextToken() 
		{
			// Get the next token if available
			if (tokens.MoveNext())
			{
				// Save properties of the new token
				token = (string)tokens.Current;							// Save the string
				tokenType = tokens.TokenType;	// Save the token type
			}
			else
			{
				// End of input is marked by "\0", so every token[0] test stays in range and simply
				// matches no operator.
				token = NULL_STRING;
			}			
		}

		/// <summary>
		/// Put the last token back on the source
		/// </summary>
		protected void PutbackToken() 
		{
			// Just step back in the token source
			tokens.Putback();
		}

		/// <summary>
		/// Check for remaining params in paramlist
		/// </summary>
		/// <returns></returns>
		protected bool HasParams()
		{
			return false;
		}

		/// <summary>
		/// See if the name is a reserved name for syntax purposes
		/// </summary>
		/// <param name="name">Name to test</param>
		/// <returns>If reserved</returns>
		public bool IsReservedName(string name)
		{
			switch (name) 
			{
				// Language
				case "if":		return true;
				case "then":	return true;
				case "else":	return true;
				case "while":	return true;

				// Formatting
				case "hex":		return true;
				case "oct":		return true;
				case "bin":		return true;

				default:		return false;
			}
		}

		/// <summary>
		/// Throw a fatal exception, causing the compilation to fail
		/// </summary>
		/// <param name="errorMsg">Error Message</param>
		/// <param name="pos">Position in source</param>
		protected void FatalError(string errorMsg, int pos)
		{
			// pos is not used; every error aborts the compilation by throwing.
			throw new StArcException(errorMsg);
		}
	}
}
