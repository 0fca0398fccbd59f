/*
 * Splits an expression string into tokens one MoveNext at a time, classifying each as delimiter,
 * number, variable or function and exposing it through Current and TokenType. A number directly
 * followed by a letter or '(' sets a flag that makes the next read yield an implied '*' without
 * consuming input. hex(), oct() and bin() literals are converted to decimal number tokens during
 * scanning. Putback rewinds a single token using the saved start index.
 */
using System;
using System.Collections;

namespace Evmevan.StArc {
	
	public class StArcTokenizer : IEnumerator {

		public enum TokenTypeEnum {
			UNDEFINED, DELIMITER, VARIABLE, NUMBER, FUNCTION
		}
		
		protected const string  DELIMETERS 				= " +-/*%^=()<>,";
		protected const string 	ERR_TOKEN_UNKNOWN		= "Encountered unknown token: ";
		protected 		string 	expression;
		protected 		int 	index;
		protected 		int 	prevIndex;
		protected 		string 	token;
		protected 		int 	length;
		protected bool  		implicitMultiply;
		
		protected TokenTypeEnum tokenType;

		protected StArcFunctionTable functions;

		public StArcTokenizer(string expression, StArcFunctionTable functions) {
			// Trimming means that whenever HasNext is true, a non-whitespace character remains to
			// start another token.
			this.expression = expression.Trim();
			this.functions = functions;
			this.length = this.expression.Length;
			Reset();
		}

		public object Current {
			get {
				if (token != null) return token;
				throw new StArcException("No current token available");
			}
		}

		public TokenTypeEnum TokenType { get { return tokenType; } }

		public string Expression { get { return expression; } }

		public int CurrentIndex { get { return index; } }

		public bool HasNext() { return index < length; }

		public void Putback() {
			// Only the last token can be put back, once; the flag resets when the next token is read.
			if (prevIndex == -1) throw new StArcException("Can't putback token more than once");
			// The implicit '*' is the one token that reads no characters, so it is read again.
			implicitMultiply = index == prevIndex;
			this.index = prevIndex;
			prevIndex = -1;
		}

		public void Reset() {
			this.index = 0;
			this.prevIndex = -1;
			implicitMultiply = false;
			token = null;
		}
		
		public bool MoveNext() {
			tokenType = TokenTypeEnum.UNDEFINED;
			
			// Skip whitespace
			while (index < length && Char.IsWhiteSpace(expression[index])) index++;
			if (index >= length) { token = null; return false; }
			
			// prevIndex records where this token began, so Putback can return to it.
			prevIndex = index;
			int begin = index;
			
			if (implicitMultiply) {
				token = "*"; tokenType = TokenTypeEnum.DELIMITER; implicitMultiply = false;
			} else {
 				if (IsDelimeter(expression[index])) {
					tokenType = TokenTypeEnum.DELIMITER;
					// Pairs "==", "<=", ">=" and "<>" into one token when a second character follows.
					if (index + 1 < length && ("=<>".IndexOf(expression[index]) >= 0 && expression[index + 1] == '=' || expression[index] == '<' && expression[index + 1] == '>')) ++index;
					++index;					
					token = expression.Substring(begin, index - begin);
				} else {
					if (Char.IsDigit(expression[index]) || expression[index] == '.') {
						tokenType = TokenTypeEnum.NUMBER;
						while (index < length && (Char.IsDigit(expression[index]) || expression[index] == '.')) ++index;
						// An exponent part is taken after the mantissa, so "2.5e-3" is a single
						// number token.
						if (index < length && (expression[index] == 'E' || expression[index] == 'e')) {				
							++index;
							if (expression[index] == '+' || expression[index] == '-') ++index;
							while (index < length && Char.IsDigit(expression[index])) ++index;
						}	
						// For "2x" this yields "2", then an implied "*", then "x".
						if (index < length && (Char.IsLetter(expression[index]) || expression[index] == '('))
							implicitMultiply = true;
					} else {
						if (expression[index] == StArcProcessor.LOCAL_FLAG) {
							tokenType = TokenTypeEnum.VARIABLE;
							++index;	// Skip over the local flag
							while (index < length && IsValidNameChar(expression[index])) ++index;
							
						} else {
							if (Char.IsLetter(expression[index])) {
								while (index < length && IsValidNameChar(expression[index])) ++index;
								// Looks past spaces for '(' without consuming them, so "sin (x)"
								// is still read as a function name.
								int where = index; while(where < length && Char.IsWhiteSpace(expression[where])) ++where;
								if (where < length && expression[where] == '(') {
									if (CheckPreprocessFunction(expression.Substring(begin, index - begin), where)) return true;									
									else tokenType = TokenTypeEnum.FUNCTION;
								} else tokenType = TokenTypeEnum.VARIABLE;
								
							} else throw new StArcException(ERR_TOKEN_UNKNOWN + expression[index]);
						}
					}
				
					token = expression.Substring(begin, index - begin);
					// A name without a following '(' is still treated as a function when the table
					// already knows it.
					if (tokenType == TokenTypeEnum.VARIABLE && functions.Contains(token))
						tokenType = TokenTypeEnum.FUNCTION;
				}
			}
			return true;
		}

		/// <summary>
		/// Called with idx at the '(' after hex, oct or bin; reads digits up to ')', builds the
		/// value by shifting, and leaves index just past ')'.
		/// </summary>
		private bool CheckPreprocessFunction(string name, int idx) {
			int digitShift;
			
			if      (name == "hex") 	digitShift = 4;
			else if (name == "oct") 	digitShift = 3;
			else if (name == "bin") 	digitShift = 1;
			else return false;
			
			uint val = 0;
			char c = Char.ToLower(expression[++idx]);
			while (c != ')') {
				int digit;
				// Each base accepts only its own digits: hex 0-9 and a-f, oct 0-7, bin 0-1;
				// letters are lower-cased first, and spaces inside the parentheses throw.
				if (digitShift > 3 && c >= '0' && c <= '9' 
						|| digitShift > 2 && c >= '0' && c <= '7' 
						|| digitShift > 0 && c >= '0' && c <= '1' ) {
					digit = c - '0';
				}
				else if (digitShift > 3 && c >= 'a' && c <= 'f' ) digit = c - 'a' + 10;
				else throw new StArcException("Invalid character for numerical constant");

				// Example: hex(1F) gives 1, then (1 << 4) | 15 = 31, so the token is "31";
				// bin(101) gives 5.
				val = (val << digitShift) | (uint)digit;
				
				c = Char.ToLower(expression[++idx]);
			}
			index = ++idx;
			tokenType = TokenTypeEnum.NUMBER;
			token = val.ToString();
			return true;
		}
		
		/// <summary>
		/// Check if the character is valid in a function or variable name
		/// Valid chars are letters, digits, _
		/// </summary>
		public static bool IsValidNameChar(char c) {
			return Char.IsLetterOrDigit(c) || c == '_';
		}

		/// <summary>
		/// Check if the token is one of the recognized delimeters or tabs/cr
		/// </summary>
		public static bool IsDelimeter(char c) {
			return DELIMETERS.IndexOf(c) >= 0 || c == '\t' || c == '\r';
		}
		
		/// <summary>
		/// Verify if a string is a valid name for a function or variable
		/// Valid chars are letters, digits, _
		/// </summary>
		public static bool IsValidIdentifier(string name) {
			int i = 0;
			bool valid = true;
			while(valid && i < name.Length) valid = IsValidNameChar(name[i++]);
			return valid;
		}
	}
}
