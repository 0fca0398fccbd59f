using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml;

#if PocketPC || Smartphone
using OpenNETCF;
#endif

namespace Evmevan.StArc
{
    /// <summary>
    /// Main S.T. Arc evaluator interface 
    /// </summary>
    public class StArcEvaluator
    {
        /// <summary>
        /// Construct evaluator
        /// </summary>
        public StArcEvaluator()
        {
            processor = new StArcProcessor();
            compiler = new StArcFunctionCompiler(
                processor.Functions,
                processor.Variables);

            decimalPlaces = -1;
            UpdateNumberFormat();

            // Add the "result" variable
            processor.Variables.Add("result", 
                new StArcVariable("result", 
                                   true,
                                   0.0,
                                   "Result of last computation"));
        }

        /// <summary>
        /// Main evaluation function
        /// </summary>
        public double Evaluate(string expression)
        {
            double d = 1.0;

            if (expression.Length > 7 && expression.Substring(0, 7) == "delete ")
            {
                string s = expression.Substring(7);
                if (s.IndexOf("()") > 0)
                {
                    // Deleting function. Extract name.
                    s = s.Substring(0, s.IndexOf("()")).Trim();
                    if (!Processor.Functions.RemoveFunction(s))
                        throw new StArcException("Function doesn't exist: " + s);
                }
                else
                {
                    // Deleting variable.
                    if (!Processor.Variables.Remove(s.Trim()))
                        throw new StArcException("Variable doesn't exist: " + s);
                }
            }
            else
            {
                // Compile user's expression.
                List<StArcOperation> code = Compiler.Compile(expression);

                // Process compiled code.
                d = Processor.Process(code.ToArray());
            }

            GetVariable("result", true).Value = d; // Save computed result
            return d;
        }

        /// <summary>
        /// Variables dictionary 
        /// </summary>
        public Dictionary<string, StArcVariable> Variables
        {
            get { return Processor.Variables; }
        }

        /// <summary>
        /// User functions dictionary
        /// </summary>
        public StArcFunctionTable Functions
        {
            get { return Processor.Functions; }
        }

        /// <summary>
        /// User function library dictionary
        /// </summary>
        public Dictionary<string, StArcFunctionLibrary> Libraries
        {
            get { return Processor.Functions.UserLibraries; }
        }

        /// <summary>
        /// Decimal places to output results (-1 = auto)
        /// </summary>
        public int DecimalPlaces
        {
            get { return decimalPlaces; }
            set { decimalPlaces = value; UpdateNumberFormat(); }
        }

        /// <summary>
        /// Trig functions use radians?
        /// </summary>
        public bool IsRadians
        {
            get { return Functions.IsRadians; }
            set { Functions.IsRadians = value; }
        }

        /// <summary>
        /// Compiler instance
        /// </summary>
        public StArcFunctionCompiler Compiler
        {
            get { return compiler; }
        }

        /// <summary>
        /// Processor instance
        /// </summary>
        public StArcProcessor Processor
        {
            get { return processor; }
        }

        /* Private methods */

        private void UpdateNumberFormat()
        {
            if (decimalPlaces < 0)
            {   // Auto
                numberFormat = ""; 
            }
            else
            {
                numberFormat = decimalPlaces == 0 ? "0" : "#.";
                for (int t = 0; t < decimalPlaces; ++t)
                    numberFormat += "0";
            }
        }

        /// <summary>
        /// Format double using current format settings
        /// </summary>
        public string ToString(double d)
        {
            return d.ToString(this.numberFormat);
        }

        /// <summary>
        /// Get variable by name. Null if variable not found.
        /// </summary>
        public StArcVariable GetVariable(string name, bool create)
        {
            StArcVariable vr;
            if (!Processor.Variables.TryGetValue(name, out vr))
            {
                if (create)
                {
                    vr = new StArcVariable(name, false);
                    Processor.Variables.Add(name, vr);
                }
            }
            return vr;
        }

        /// <summary>
        /// Load previously saved state
        /// </summary>
        public void LoadState(string fileName)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;

            try
            {
                Console.Write("Initializing...");
                xmlDoc.Load(fileName);

                // Find root element
                XmlElement root = (XmlElement)xmlDoc.GetElementsByTagName("starc-evaluator")[0];
                this.FromXml(root);
                Console.WriteLine("done.");
            }
            catch (Exception e)
            {
                throw new StArcException("Unable to load state: " + e.Message, e);
            }
        }

        public void SaveState(string fileName)
        {
            try
            {
                using (XmlTextWriter writer = new XmlTextWriter(fileName, Encoding.UTF8))
                {
                    this.ToXml(writer);
                    writer.Close();
                }
            }
            catch (Exception e)
            {
                throw new StArcException("Unable to save state: " + e.Message, e);
            }
        }

        /// <summary>
        /// Write out to XML (top-level)
        /// </summary>
        public void ToXml(XmlTextWriter xml)
        {
            xml.WriteStartElement("starc-evaluator");
            xml.WriteAttributeString("decimalPlaces", Convert.ToString(this.DecimalPlaces, CultureInfo.InvariantCulture));
            this.Processor.ToXml(xml);
            xml.WriteEndElement();
        }

        /// <summary>
        /// Init state from XML
        /// </summary>
        public void FromXml(XmlElement xml)
        {
            if (xml.Name == "starc-evaluator")
            {
                this.decimalPlaces = Convert.ToInt32(xml.GetAttribute("decimalPlaces"), CultureInfo.InvariantCulture);
                UpdateNumberFormat();

                if (xml.FirstChild.Name == "starc-processor")
                {
                    this.Processor.FromXml((XmlElement)xml.FirstChild);
                    this.Compiler.ErrorMessages.Clear();

                    // Re-compile functions
                    StArcCompiler.ErrorLevelEnum save = this.Compiler.ErrorLevel;
                    this.Compiler.ErrorLevel = StArcCompiler.ErrorLevelEnum.ERR_LVL_VAR;
                    this.Functions.CompileFunctions(Compiler);
                    this.Compiler.ErrorLevel = save;
                }
            }
            else
                throw new StArcException("Invalid element: " + xml.Name);
        }

        /*  Private data */

        StArcFunctionCompiler compiler;
        StArcProcessor processor;

        private int decimalPlaces;
        private string numberFormat; // Format for numbers to output
    }

} // namespace Evmevan.StArc
