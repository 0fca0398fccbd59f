/*
 * Exercises the StArc library directly through StArcEvaluator and its helper classes, without the
 * console loop. Most tests build a fresh evaluator, define names by evaluating assignment or
 * definition text, then check results or the exact StArcException message. File tests write into a
 * per-instance temp folder, and SaveState on one evaluator is read back by LoadState on another.
 */
using System.Collections.Generic;
using System.IO;
using Evmevan.StArc;
using Xunit;

namespace MathCmd.Tests
{
    /// <summary>
    /// The library's jobs through its public classes, and the rules they rest on. LoadState writes
    /// to the console, so these share the collection of the program's tests.
    /// </summary>
    [Collection("Console")]
    public class StArcTests
    {
        /// <summary>
        /// A separate temp folder per test instance for the state and XML files.
        /// </summary>
        readonly string folder = Directory.CreateTempSubdirectory("starc").FullName;

        [Fact]
        public void ErrorLevelsMoveUndefinedNamesToTheProcessor()
        {
            // By default the compiler reports undefined names with a plain message.
            var evaluator = new StArcEvaluator();
            Assert.Equal("Undefined variable: q", Assert.Throws<StArcException>(() => evaluator.Evaluate("q+1")).Message);
            // ERR_LVL_VAR lets undefined variables through to the processor, which prefixes its
            // messages with "Processor Error:". Undefined functions are still caught by the
            // compiler until ERR_LVL_FNCT is set.
            evaluator.Compiler.ErrorLevel = StArcCompiler.ErrorLevelEnum.ERR_LVL_VAR;
            Assert.Equal("Processor Error: Undefined variable: q",
                Assert.Throws<StArcException>(() => evaluator.Evaluate("q+1")).Message);
            Assert.Equal("Undefined function: q", Assert.Throws<StArcException>(() => evaluator.Evaluate("q(1)")).Message);
            evaluator.Compiler.ErrorLevel = StArcCompiler.ErrorLevelEnum.ERR_LVL_FNCT;
            Assert.Equal("Processor Error: Undefined function: q",
                Assert.Throws<StArcException>(() => evaluator.Evaluate("q(1)")).Message);
        }

        [Fact]
        public void LibrariesHoldFunctionsAndAreSavedWithTheState()
        {
            var evaluator = new StArcEvaluator();
            // The library starts empty. The function is defined first and then assigned to it by
            // name, and GetLibrary and the Libraries indexer return the same object.
            evaluator.Functions.AddLibrary(new StArcFunctionLibrary("phys"));
            evaluator.Evaluate("fall(t) = t*9.8");
            evaluator.Functions.GetFunction("fall").Library = "phys";
            Assert.Same(evaluator.Functions.GetLibrary("phys"), evaluator.Libraries["phys"]);
            string file = Path.Combine(folder, "StArc.xml");
            evaluator.SaveState(file);

            var loaded = new StArcEvaluator();
            // The reloaded evaluator still computes fall(2) as 19.6, checked to 10 decimal places.
            loaded.LoadState(file);
            Assert.NotNull(loaded.Functions.GetLibrary("phys"));
            Assert.Equal(19.6, loaded.Evaluate("fall(2)"), 10);
            // Removing a library also removes its functions, and a second removal returns false.
            Assert.True(loaded.Functions.RemoveLibrary("phys"));
            Assert.Null(loaded.Functions.GetFunction("fall"));
            Assert.Null(loaded.Functions.GetLibrary("phys"));
            Assert.False(loaded.Functions.RemoveLibrary("phys"));
        }

        [Fact]
        public void DecimalPlacesSetTheNumberFormat()
        {
            var evaluator = new StArcEvaluator();
            // With DecimalPlaces unset, output matches double.ToString. With 2 places, 2/3 rounds
            // to ".67". With 0 places, zero prints as "0".
            Assert.Equal((2.0 / 3).ToString(), evaluator.ToString(2.0 / 3));
            evaluator.DecimalPlaces = 2;
            Assert.Equal(".67", evaluator.ToString(2.0 / 3));
            evaluator.DecimalPlaces = 0;
            Assert.Equal("0", evaluator.ToString(0));
        }

        [Fact]
        public void VariablesOfOneNameAreOneInAHashSet()
        {
            // Equality and hashing go by name only, so x=2 is found in a set holding x=1.
            Assert.Contains(new StArcVariable("x", 2.0), new HashSet<StArcVariable> { new StArcVariable("x", 1.0) });
        }

        [Fact]
        public void XmlTextReaderWalksElements()
        {
            string file = Path.Combine(folder, "walk.xml");
            // Whitespace text between elements is included so the navigation methods must skip it.
            File.WriteAllText(file, "<?xml version=\"1.0\"?>\n<root>\n <a><x/><y>text</y></a>\n <b/>\n <c>\n  <d/>\n  <e/>\n </c>\n</root>");
            using (StArcXmlTextReader reader = StArcXmlTextReader.Create(file))
            {
                Assert.True(reader.MoveToNextElement());
                Assert.Equal("root", reader.Name);
                // From root the first child is a. The sibling move skips a's children x and y,
                // reaching b and then c. MoveToChildElement finds e past d, and e has no later
                // sibling inside c.
                Assert.True(reader.MoveToFirstChildElement());
                Assert.Equal("a", reader.Name);
                Assert.True(reader.MoveToNextSiblingElement());
                Assert.Equal("b", reader.Name);
                Assert.True(reader.MoveToNextSiblingElement());
                Assert.Equal("c", reader.Name);
                Assert.True(reader.MoveToChildElement("e"));
                Assert.False(reader.MoveToNextSiblingElement());
            }
            using (StArcXmlTextReader reader = StArcXmlTextReader.Create(file))
            {
                // A fresh reader finds root by name, and a missing child name returns false.
                Assert.True(reader.MoveToElement("root"));
                Assert.False(reader.MoveToChildElement("z"));
            }
        }

        [Fact]
        public void ParseLibraryDotNameSplitsForTheCaller()
        {
            string funcName = "phys.fall", libName = "";
            // "phys.fall" splits at the dot. With no dot or an empty library part the call returns
            // false and leaves both ref arguments unchanged.
            Assert.True(StArcFunction.ParseLibraryDotName(ref funcName, ref libName));
            Assert.Equal(("fall", "phys"), (funcName, libName));
            foreach (string name in new[] { "fall", ".fall" })
            {
                funcName = name;
                libName = "old";
                Assert.False(StArcFunction.ParseLibraryDotName(ref funcName, ref libName));
                Assert.Equal((name, "old"), (funcName, libName));
            }
        }

        [Fact]
        public void DelimiterTokensCarryTheirOwnText()
        {
            // The two-character operators ==, <=, >= and <> come out as single tokens, and each
            // token's Current is its own text.
            var tokens = new StArcTokenizer("a+b-c*d/e%f^g=(h<i>j,k)==l<=m>=n<>o", new StArcFunctionTable(null));
            var read = new List<string>();
            while (tokens.MoveNext())
                read.Add((string)tokens.Current);
            Assert.Equal(new[] { "a", "+", "b", "-", "c", "*", "d", "/", "e", "%", "f", "^", "g", "=", "(", "h", "<",
                "i", ">", "j", ",", "k", ")", "==", "l", "<=", "m", ">=", "n", "<>", "o" }, read);
        }

        [Theory]
        [InlineData("g(1)", "Invalid number of function parameters")]
        [InlineData("g(1,2,3)", "Invalid number of function parameters")]
        [InlineData("h(1)", "Invalid number of function parameters")]
        [InlineData("g(a,b) = a", "Duplicate function name: g")]
        [InlineData("sin(a) = a", "Duplicate function name: sin")]
        [InlineData("while(a) = a", "Illegal use of reserved name: while")]
        [InlineData("k(a) = a+zz", "Undefined variable: zz")]
        [InlineData("k(a b) = a", "Function definition error")]
        [InlineData("hex(1g)", "Invalid character for numerical constant")]
        public void CallsAndDefinitionsAreChecked(string expression, string message)
        {
            // Every case runs against g(a,b) and h(). The final check shows a failed definition of
            // k leaves nothing behind, even when it fails on a name in the body such as zz.
            var evaluator = new StArcEvaluator();
            evaluator.Evaluate("g(a,b) = a*b");
            evaluator.Evaluate("h() = 42");
            Assert.Equal(message, Assert.Throws<StArcException>(() => evaluator.Evaluate(expression)).Message);
            Assert.Null(evaluator.Functions.GetFunction("k"));
        }

        [Fact]
        public void ParametersReplaceOnlyWholeNames()
        {
            var evaluator = new StArcEvaluator();
            evaluator.Evaluate("ab = 10");
            // The parameter a must not replace the a inside ab, so q(1) is 1+10=11, and the
            // comparison with 11 gives 1.
            evaluator.Evaluate("q(a) = a + ab");
            Assert.Equal(11, evaluator.Evaluate("q(1)"));
            Assert.Equal(1, evaluator.Evaluate("q(1)==11"));
        }
    }
}
