/*
 * Runs an interactive calculator console on top of StArcEvaluator. Main restores saved evaluator
 * state from StArc.xml, then reads one line at a time. Each line is handled as a describe request,
 * an exact command word, or an expression to evaluate. When the loop ends, through quit, exit or
 * end of input, the state is written back to the same file, so variables, functions and comments
 * carry over between runs.
 */
using System;
using Evmevan.StArc;

namespace MathCmd
{
    class MathCmd
    {
        public static void Main(string[] args)
        {
            ShowAbout();
            
            StArcEvaluator evaluator = new StArcEvaluator();
            try
            {
                // If loading fails, the message is printed and the session starts with the
                // evaluator's state as it was after construction.
                evaluator.LoadState("StArc.xml");
            }
            catch (StArcException e)
            {
                // LoadState's message already begins with "Unable to load state: ".
                Console.WriteLine(e.Message);
            }
            
            bool quit = false;
            while (!quit)
            {
                Console.Write("MathCmd> ");
                string expression = Console.ReadLine();
                // ReadLine returns null at end of input, such as piped input running out. That
                // ends the loop like quit, so the state is still saved.
                if (expression == null)
                {
                    quit = true;
                    continue;
                }
                
                // A blank line compiles to no operations at all, so it only shows the prompt again.
                if (expression.Trim().Length == 0) continue;
                
                // Any line that begins with these letters goes to DoDescribe, so it never reaches
                // the command switch or the evaluator.
                if (expression.StartsWith("describe"))
                {
                    DoDescribe(expression, evaluator);
                    continue;
                }
                
                // Command words must match the whole line exactly, so input such as " quit" with a
                // leading space falls through to evaluation.
                switch (expression)
                {
                    case "exit":
                    case "quit":
                        quit = true;
                        break;
                    case "help":
                        ShowHelp();
                        break;
                    case "about":
                        ShowAbout();
                        break;
                    case "variables":
                        ShowVariables(evaluator);
                        break;
                    case "functions":
                        ShowFunctions(evaluator);
                        break;
                    default:
                        try
                        {
                            // Any failed evaluation is reported, and the session goes on.
                            double d = evaluator.Evaluate(expression);
                            // The evaluator formats the result, rather than the double's own
                            // ToString.
                            Console.WriteLine(evaluator.ToString(d));
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine("Error: " + e.Message);
                        }
                        
                        break;
                }
            }
            
            Console.Write("Closing...");
            evaluator.SaveState("StArc.xml");
            Console.WriteLine("done.");
        }
        
        static void ShowAbout()
        {
            // Only the Major, Minor and Build parts of the running assembly's version are shown.
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            Console.WriteLine("MathCmd v" + version.Major + "." + version.Minor + " build " + version.Build);
            Console.WriteLine("Copyright (c)2007-2008, EvmeVan Software");
            Console.WriteLine("http://www.mathtools.example");
        }
        
        static void ShowHelp()
        {
            Console.WriteLine();
            Console.WriteLine("Enter an expression to evaluate or a command.");
            Console.WriteLine("quit or exit - Quit MathCmd.");
            Console.WriteLine("variables - Show list of variables.");
            Console.WriteLine("functions - Show list of functions.");
            Console.WriteLine("delete [name] - Delete a variable or function.");
            Console.WriteLine("describe [name] - Display comments of a variable or function.");
            Console.WriteLine("describe [name] as [comments] - Set comments of a variable or function.");
        }
        
        static void ShowVariables(StArcEvaluator evaluator)
        {
            Console.WriteLine();
            foreach (StArcVariable var in evaluator.Variables.Values)
            {
                Console.WriteLine(var.Name + " = " + var.Value);
            }
        }
        
        static void ShowFunctions(StArcEvaluator evaluator)
        {
            Console.WriteLine();
            // Only UserFunctions are listed, so any other functions the evaluator holds do not
            // appear here.
            foreach (StArcFunction func in evaluator.Functions.UserFunctions.Values)
            {
                Console.WriteLine(func.ToString());
            }
        }
        
        static void DoDescribe(string expression, StArcEvaluator evaluator)
        {
            // Everything after the first space is the name, optionally followed by " as " and
            // comment text. With no space, i is -1 and Substring(0) keeps the whole line, so a
            // bare "describe" looks up a name "describe". For "describe x as the width", line
            // becomes "x as the width", then text is "the width" and the name is "x".
            int i = expression.IndexOf(' ');
            string line = expression.Substring(i + 1);
            i = line.IndexOf(" as ");
            if (i >= 0)
            {
                string text = line.Substring(i + 4);
                line = line.Substring(0, i);
                // Variables are checked before functions, so when both share a name, only the
                // variable's comments are set or shown.
                var v = evaluator.GetVariable(line, false);
                if (v != null)
                {
                    v.Comments = text;
                    return;
                }
                
                var f = evaluator.Functions.GetFunction(line);
                if (f != null)
                {
                    f.Comments = text;
                    return;
                }
                
                Console.WriteLine("Variable or Function doesn't exist: " + line);
                return;
            }
            
            var v1 = evaluator.GetVariable(line, false);
            if (v1 != null)
            {
                Console.WriteLine(line + ": " + v1.Comments);
                return;
            }
            
            var f1 = evaluator.Functions.GetFunction(line);
            if (f1 != null)
            {
                // For a function, its ToString text is printed in place of the bare name, so the
                // description carries the same text the functions command lists.
                Console.WriteLine(f1.ToString() + ": " + f1.Comments);
                return;
            }
            
            Console.WriteLine("Variable or Function doesn't exist: " + line);
            return;
        }
    }
}
