/*
 * Drives the console calculator end to end, the way a user would. Each test feeds input lines to
 * Main through a replaced Console.In, captures Console.Out, and splits the capture at every prompt
 * so each answer can be checked on its own. xUnit builds a new instance of the class for each
 * test, so every test gets its own temporary working folder. The state file that the program reads
 * at start and writes on closing therefore never leaks between tests. The NextStart tests run Main
 * twice in the same folder to check what carries over from one session to the next.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace MathCmd.Tests
{
    /// <summary>
    /// The program's jobs, run through MathCmd.Main as a user runs it, in a fresh folder.
    /// </summary>
    [Collection("Console")]
    public class MathCmdTests
    {
        readonly string folder = Directory.CreateTempSubdirectory("mathcmd").FullName;

        /// <summary>
        /// Runs Main in the test's own folder with the lines as input. Item 0 is what comes before the
        /// first prompt, item i what the program printed after input line i.
        /// </summary>
        string[] Run(params string[] lines)
        {
            // The console streams and working directory belong to the whole process, so they are
            // saved here and restored in finally even if Main throws; otherwise later tests would
            // inherit the exhausted reader.
            TextReader oldIn = Console.In;
            TextWriter oldOut = Console.Out;
            string oldDir = Directory.GetCurrentDirectory();
            var output = new StringWriter();
            try
            {
                Directory.SetCurrentDirectory(folder);
                // Each line gets a trailing newline. The tests show that running out of input ends
                // the session with "Closing...done." just as quit does.
                Console.SetIn(new StringReader(string.Concat(lines.Select(line => line + "\n"))));
                Console.SetOut(output);
                global::MathCmd.MathCmd.Main(new string[0]);
            }
            finally
            {
                Console.SetIn(oldIn);
                Console.SetOut(oldOut);
                Directory.SetCurrentDirectory(oldDir);
            }
            // Splitting at the prompt text turns banner, prompt, "3", prompt, "Closing...done."
            // into items 0 to 2. Trim drops the line breaks, so a blank input line shows up as ""
            // because the prompt is printed again at once.
            return output.ToString().Split("MathCmd> ").Select(s => s.Trim()).ToArray();
        }

        [Fact]
        public void StartShowsBannerAndReportsMissingState()
        {
            // With no input, item 0 ends with the load failure for StArc.xml in the fresh folder,
            // which shows that the state file is looked up in the current directory.
            string[] a = Run();
            Assert.StartsWith("MathCmd v1.0 build 0\nCopyright (c)2007-2008, EvmeVan Software", a[0]);
            Assert.EndsWith("Initializing...Unable to load state: Could not find file '"
                + Path.Combine(folder, "StArc.xml") + "'.", a[0]);
            Assert.Equal(new[] { "Closing...done." }, a.Skip(1));
        }

        [Fact]
        public void Arithmetic()
        {
            // Worked cases: "2^3^2" gives 64, so ^ groups as (2^3)^2. "-2^2" gives -4, so ^ binds
            // tighter than minus. "2(3+1)" shows implied multiplication. 255+5+15 gives 275.
            Assert.Equal(new[] { "7", "64", "-4", "2", "4", "1", "0.25", "8", "1000", "275", "Closing...done." },
                Run("1+2*3", "2^3^2", "-2^2", "5-2-1", "6/3*2", "7%3", "2^-2", "2(3+1)", "1e3",
                    "hex(ff)+bin(101)+oct(17)").Skip(1));
        }

        [Fact]
        public void ComparisonsGiveOneOrZero()
        {
            // The definition line echoes 1. f(3) is 10, so ">= 10" gives 1. Take(11) leaves out
            // the closing line.
            Assert.Equal(new[] { "1", "1", "1", "1", "1", "0", "0", "0", "1", "1", "1" },
                Run("3<5", "3<=3", "2>1", "2>=2", "2==2", "3<>3", "5<3", "2==3", "sin(0) <= 1", "f(a) = a^2+1",
                    "f(3) >= 10").Skip(1).Take(11));
        }

        [Fact]
        public void SystemFunctionsAndConstants()
        {
            // Angles default to radians, log is base 10 (log(100) is 2), and "4*atan(1)==pi"
            // checks pi to full precision.
            Assert.Equal(new[] { "1", "120", "4", "2", "1", "1", "0", "1", "0", "1" },
                Run("sin(pi/2)", "fact(5)", "sqrt(16)", "log(100)", "ln(e)", "cos(0)", "tan(0)", "cosh(0)",
                    "asinh(0)", "4*atan(1)==pi").Skip(1).Take(10));
        }

        [Fact]
        public void VariablesAndResult()
        {
            // "2x" becomes the new result. variables lists names sorted, one per line. Two
            // operands without an operator are a syntax error.
            Assert.Equal(new[] { "5", "10", "10", "result = 10\nx = 5", "Error: Syntax Error" },
                Run("x = 5", "2x", "result", "variables", "x 2x").Skip(1).Take(5));
        }

        [Fact]
        public void UserFunctions()
        {
            // Definitions echo 1. g reads the global x when called: g(2,3) is 6+5=11, and
            // f(g(1,2)) is f(7)=50. A function with no parameters can be called with or without
            // (). Listings join parameters with ", ".
            Assert.Equal(new[] { "5", "1", "10", "1", "11", "1", "42", "42", "50",
                    "f(a) = a^2+1\ng(a, b) = a*b+x\nh() = 42" },
                Run("x = 5", "f(a) = a^2+1", "f(3)", "g(a,b) = a*b+x", "g(2,3)", "h() = 42", "h", "h()",
                    "f(g(1,2))", "functions").Skip(1).Take(10));
        }

        [Fact]
        public void DeleteVariablesAndFunctions()
        {
            // A trailing () makes delete target a function, otherwise a variable. Even result can
            // be deleted, and evaluation still works afterwards.
            Assert.Equal(new[] { "5", "1", "1", "Error: Undefined variable: x", "1", "Error: Undefined function: h",
                    "Error: Variable doesn't exist: q", "Error: Function doesn't exist: q", "1", "2" },
                Run("x = 5", "h() = 42", "delete x", "x", "delete h()", "h()", "delete q", "delete q()",
                    "delete result", "1+1").Skip(1).Take(10));
        }

        [Fact]
        public void DescribeShowsAndSetsComments()
        {
            // Setting a comment prints an empty line. Reading a function's comment shows its full
            // definition. An unknown name gets the same message, without the "Error:" prefix,
            // whether reading or setting.
            Assert.Equal(new[] { "5", "1", "", "x: the x var", "", "f(a) = a^2+1: note",
                    "Variable or Function doesn't exist: zz", "Variable or Function doesn't exist: zz" },
                Run("x = 5", "f(a) = a^2+1", "describe x as the x var", "describe x", "describe f as note",
                    "describe f", "describe zz", "describe zz as note").Skip(1).Take(8));
        }

        [Fact]
        public void HelpAndAbout()
        {
            // Item 1 is the help text and item 2 the about text.
            string[] a = Run("help", "about");
            Assert.StartsWith("Enter an expression to evaluate or a command.\nquit or exit - Quit MathCmd.", a[1]);
            Assert.EndsWith("describe [name] as [comments] - Set comments of a variable or function.", a[1]);
            Assert.Equal("MathCmd v1.0 build 0\nCopyright (c)2007-2008, EvmeVan Software\nhttp://www.mathtools.example",
                a[2]);
        }

        [Fact]
        public void NextStartRestoresTheSession()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // In German culture 1.5 echoes as "1,5" (item 5). The second session, run in the
            // restored culture, reads y back as 1.5.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal("1,5", Run("x = 5", "describe x as the x var", "f(a) = a^2+x", "describe f as note",
                    "y = 1.5", "quit")[5]);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
            Assert.True(File.Exists(Path.Combine(folder, "StArc.xml")));
            // exit ends the session, so the trailing "1" is never evaluated. f(2) is 4+5=9, using
            // the restored x.
            string[] a = Run("variables", "functions", "describe x", "describe f", "f(2)", "exit", "1");
            Assert.EndsWith("Initializing...done.", a[0]);
            Assert.Equal(new[] { "result = 1.5\nx = 5\ny = 1.5", "f(a) = a^2+x", "x: the x var", "f(a) = a^2+x: note", "9",
                    "Closing...done." },
                a.Skip(1));
        }

        [Fact]
        public void NextStartRestoresDegreesDecimalPlacesAndLibraries()
        {
            // Hand-written state: two decimal places, radians off (degrees), and a library phys
            // holding fall(t) = t*9.8.
            File.WriteAllText(Path.Combine(folder, "StArc.xml"),
                "<starc-evaluator decimalPlaces=\"2\"><starc-processor radians=\"False\"><variables />"
                + "<function-libraries><library name=\"phys\" author=\"\" version=\"\" modified=\"\"><functions>"
                + "<function name=\"fall\" expression=\"t*9.8\" library=\"phys\"><parameters><parameter name=\"t\" />"
                + "</parameters></function></functions></library></function-libraries></starc-processor>"
                + "</starc-evaluator>");
            // Two places print 0.5 as ".50" with no leading zero. The second run proves the state
            // saved on closing kept degrees, places and the library: asin(0.5) is 30, acot(1) is
            // 45, and sinh(1) ≈ 1.1752 rounds to 1.18.
            Assert.Equal(new[] { ".50", ".67", "19.60", "Closing...done." }, Run("sin(30)", "2/3", "fall(2)").Skip(1));
            Assert.Equal(new[] { ".50", "19.60", "30.00", "45.00", "1.18" },
                Run("sin(30)", "fall(2)", "asin(0.5)", "acot(1)", "sinh(1)").Skip(1).Take(5));
        }

        [Fact]
        public void MistakesAreReportedAndTheSessionGoesOn()
        {
            // Each bad line prints one Error line and the loop goes on, so the final 1+2 still
            // gives 3. Division by zero surfaces the .NET exception message.
            Assert.Equal(new[] { "Error: Syntax Error", "Error: Unbalanced Parens", "Error: Undefined variable: y",
                    "Error: Undefined function: foo", "Error: Invalid function format: sin",
                    "Error: Invalid number of function parameters", "Error: Illegal use of reserved name: if",
                    "Error: Domain Error: Factorial parameter < 0", "Error: Syntax Error",
                    "Error: Attempted to divide by zero.", "Error: Encountered unknown token: @", "Error: Syntax Error", "3",
                    "Closing...done." },
                Run("1 2", "(1+2", "y + 1", "foo(2)", "sin", "sin(1,2)", "if = 3", "fact(-1)", "x =", "7 % 0", "@",
                    "1 = 2", "1+2").Skip(1));
        }

        [Fact]
        public void BlankLinesShowThePromptAgainAndTheSessionIsSaved()
        {
            // Blank and whitespace-only lines print nothing between prompts. quit saves the state,
            // which the next run reads back as result = 5 and x = 5.
            Assert.Equal(new[] { "5", "", "", "Closing...done." }, Run("x = 5", "", "   ", "quit").Skip(1));
            Assert.Equal("result = 5\nx = 5", Run("variables")[1]);
        }
    }
}
