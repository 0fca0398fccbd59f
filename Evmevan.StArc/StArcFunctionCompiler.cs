using System;
using System.Collections.Generic;
using System.Text;

#if PocketPC || Smartphone
using OpenNETCF;
#endif

namespace Evmevan.StArc
{
    /// <summary>
    /// StArc Compiler that can parse and compile user functions
    /// </summary>
    public class StArcFunctionCompiler : StArcCompiler
    {
        protected const string ERR_DEFINE_FN = "Function definition error";
        protected const string ERR_DEFINE_FN_NAME = "Duplicate function name: ";

        /// <summary>
        /// Construct compiler with at least a function table and variable dictionary
        /// </summary>
        public StArcFunctionCompiler(StArcFunctionTable fns,
                                     Dictionary<string, StArcVariable> vars)
            : this(fns, vars, ErrorLevelEnum.ERR_LVL_NONE)
        {
        }

        /// <summary>
        /// Construct compiler
        /// </summary>
        public StArcFunctionCompiler(StArcFunctionTable fns,
                                     Dictionary<string, StArcVariable> vars,
                                     ErrorLevelEnum errLevel)
            : base(fns, vars, errLevel)
        {
        }

        protected override void EvalAssign()
        {
            bool functionDecl = false;

            if (this.tokenType == StArcTokenizer.TokenTypeEnum.FUNCTION)
            {
                // Look ahead to see if this is a declaration
                int t = this.tokens.Expression.IndexOf('=', tokens.CurrentIndex);
                // Check for ==, <= and >=
                functionDecl = (t > 0) && "<>".IndexOf(this.tokens.Expression[t - 1]) < 0 &&
                    (t + 1 >= this.tokens.Expression.Length || this.tokens.Expression[t + 1] != '=');
            }

            if (functionDecl)
            {   // Function declaration
                this.functions.AddFunction(ParseFunction());
            }
            else
                base.EvalAssign();
        }

        /// <summary>
        /// Parse function declaration and add to functions list
        /// </summary>
        protected StArcFunction ParseFunction()
        {
            if (!StArcTokenizer.IsValidIdentifier(this.token))
                FatalError(ERR_INVALID_IDENTIFIER + this.token, 0);

            if (IsReservedName(this.token))
                FatalError(ERR_RESERVED_NAME + this.token, 0);

            if (this.functions.Contains(this.token))
            {
                if (this.errorLevel < ErrorLevelEnum.ERR_LVL_MAX)
                    FatalError(ERR_DEFINE_FN_NAME + this.token, 0);
            }

            StArcFunction newFunction = new StArcFunction(this.token);

            this.GetNextToken();

            if (this.token == "(")
            {   // Look for parameters
                List<string> parameters = new List<string>();
                this.GetNextToken();
                while (this.token != ")" && this.token != NULL_STRING)
                {   // Could be a list of parameters
                    if (parameters.Count > 0)
                    {   // List has at least one element
                        if (this.token != ",")
                            FatalError(ERR_DEFINE_FN, 0);
                        else
                            this.GetNextToken();
                    }

                    parameters.Add(this.token);
                    this.GetNextToken();
                } // while not end of param list
                newFunction.Parameters = parameters.ToArray();
            }
            else // no parameters. Check for error
                FatalError(ERR_DEFINE_FN, 0);

            this.GetNextToken();

            if (this.token == "=")
            {   // Found equals sign - store default function 
                newFunction.Expression = this.tokens.Expression.Substring(tokens.CurrentIndex).Trim();
                CompileFunction(newFunction);
                this.resultList.Clear();
                resultList.Add(new StArcOperationDouble(StArcProcessor.OperationCode.OP_PUSH, 1.0));
            }
            else
                FatalError(ERR_DEFINE_FN, 0);

            return newFunction; // Return new function ref
        }

        /// <summary>
        /// Compile function expression and store bytecode in its 
        /// operation instance list. 
        /// </summary>
        public void CompileFunction(StArcFunction fn)
        {
            this.resultList.Clear();
            this.errorMessages.Clear();
            // Map parameters to local variables
            string expression = this.MapParams(fn.Expression, fn.Parameters);

            // Run real compiler
            this.Compile(new StArcTokenizer(expression, this.functions));

            // Store results in function
            fn.Operations = resultList.ToArray();
        }

        /// <summary>
        /// Replace parameter names with temp local variables
        /// </summary>
        private string MapParams(string expression, string[] parameters)
        {
            int pCount = parameters != null ? parameters.Length : 0;
            if (pCount > 0)
            {
                resultList.Add(new StArcOperationDouble(StArcProcessor.OperationCode.OP_ALLOC, pCount));
                StringBuilder sb = new StringBuilder(expression);

                for (int i = pCount - 1; i >= 0; --i)
                {
                    string localName = "$" + i.ToString();
                    ReplaceParameter(sb, parameters[i], localName);

                    resultList.Add(new StArcOperationString(StArcProcessor.OperationCode.OP_STORE, localName));
                    resultList.Add(new StArcOperation(StArcProcessor.OperationCode.OP_POP));
                }
                expression = sb.ToString();
            }

            return expression;
        }

        private void ReplaceParameter(StringBuilder expression, string paramName, string localName)
        {
            int i = expression.ToString().IndexOf(paramName);
            for (; i >= 0; i = expression.ToString().IndexOf(paramName, i + localName.Length))
            {
                char ch = i > 0 ? expression[i - 1] : ' ';
                if (StArcTokenizer.IsDelimeter(ch) ||
                    Char.IsWhiteSpace(ch))
                {
                    ch = (i + paramName.Length < expression.Length) ? expression[i + paramName.Length] : ' ';
                    if (StArcTokenizer.IsDelimeter(ch) ||
                        Char.IsWhiteSpace(ch))
                    {   // Looks like a standalone token. Replace with local
                        expression.Replace(paramName, localName, i, paramName.Length);
                    }
                }
            }
        }

    } // class StArcFunctionCompiler

} // namespace Evmevan.StArc
