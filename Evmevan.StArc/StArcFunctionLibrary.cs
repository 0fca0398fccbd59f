using System;
using System.ComponentModel;
using System.Xml;

namespace Evmevan.StArc {
	/// <summary>
	/// A named library of user functions; the functions themselves live in the shared function
	/// table and are tied to a library only by their Library name.
	/// </summary>
	public class StArcFunctionLibrary {

		/// <summary>
		/// Create a new function library
		/// </summary>
		/// <param name="name">The name of the library</param>
		/// <param name="author">The author's name</param>
		/// <param name="comments">User defined comments</param>
		public StArcFunctionLibrary(string name, string author, string version, string modTime, string comments) {
			this.name = name;
			this.author = author;
			this.version = version;
			this.modTime = modTime;
			this.comments = comments;
			// No table is attached here; ToXml needs FunctionTable set first or it fails on the
			// null table.
			this.functionTable = null;
		}
		/// <summary>
		/// Create a new blank function library
		/// </summary>
		/// <param name="name">The name of the library</param>
		public StArcFunctionLibrary(string name) : this(name, "", "", DateTime.Now.ToString(), null) {}

		/// <summary>
		/// Create a new StArcFunctionLibrary from the specified XML element
		/// </summary>
		/// <param name="xml">The source XML element to load the data from</param>
		public StArcFunctionLibrary(XmlElement xml, StArcFunctionTable functionTable) {
			// Must be set before FromXml, which registers this library and its functions in the
			// table.
			this.functionTable = functionTable;
			FromXml(xml);
		}

	
		public string Name {
			get { return name; }
		}

		public string Comments {
			get { return comments; }
			set { comments = value; }
		}

		public string Author {
			get { return author; }
			set { author = value; }
		}
		
		public string Version {
			get { return version; }
			set { version = value; }
		}

		public string ModTime {
			get { return modTime; }
			set { modTime = value; }
		}

		[ Browsable(false) ]
		public StArcFunctionTable FunctionTable {
			get { return functionTable; }
			set { functionTable = value; }
		}
		
		/// <summary>
		/// Libraries compare by name only, and only against the exact type, so a subclass is never
		/// equal.
		/// </summary>
		public override bool Equals(object obj) {
			if(obj == null || obj.GetType() != typeof(StArcFunctionLibrary)) return false;
			return ((StArcFunctionLibrary)obj).name == this.name;
		}
		public override int GetHashCode() {
			// Hash by name, as Equals compares names.
			return name == null ? 0 : name.GetHashCode();
		}

		//----------------------------------------------------------
		/// <summary>
		/// Save the library and its contents to an XML element
		/// </summary>
		/// <param name="xml">The destination XML element to save the data into</param>
		public void ToXml(XmlTextWriter xml) {
			xml.WriteStartElement("library");
			xml.WriteAttributeString("name", this.Name);
			xml.WriteAttributeString("author", this.Author);
			xml.WriteAttributeString("version", this.Version);
			xml.WriteAttributeString("modified", this.ModTime);

			if (this.Comments != null) {
				xml.WriteStartElement("comments");
				xml.WriteValue(this.Comments);
				xml.WriteEndElement();
			}
			
			xml.WriteStartElement("functions");
			// Writes only the functions whose Library matches this name; all others in the table
			// are skipped.
			foreach(StArcFunction function in this.functionTable.UserFunctions.Values) {
				if (function.Library == this.name) function.ToXml(xml);
			}
			xml.WriteEndElement();
			xml.WriteEndElement();
		}

		/// <summary>
		/// Load the library and its contents from an XML element
		/// </summary>
		/// <param name="xml">The source XML element to load the data from</param>
		public void FromXml(XmlElement xml) {
			if (xml.Name == "library") {
				name = xml.GetAttribute("name");
				author = xml.GetAttribute("author");
				version = xml.GetAttribute("version");
				modTime = xml.GetAttribute("modified");
				
				// The library is registered before its functions are read, so a failure on a later
				// child leaves it registered with only part of its functions.
				functionTable.AddLibrary(this);
				
				// Every child node is cast to XmlElement, so a text or comment node between
				// elements throws an invalid cast.
				foreach(XmlElement element in xml.ChildNodes) {
					if (element.Name == "functions") ReadFunctionsFromXml(element);
					else if (element.Name == "comments") this.Comments = element.InnerText;	
					else throw new StArcException("Invalid element: " + element.Name);			
				}
			} else throw new StArcException("Invalid element: " + xml.Name);
		}

		private void ReadFunctionsFromXml(XmlElement xml) {
			StArcFunction func;

			foreach(XmlElement function in xml.ChildNodes) {
				if (function.Name == "function") {
					func = new StArcFunction(function);
					// A function with the same name replaces the existing one, whichever library
					// that one belonged to.
					if (functionTable.GetFunction(func.Name) == null) functionTable.AddFunction(func);
					else {
						functionTable.RemoveFunction(func.Name);
						functionTable.AddFunction(func);
					}
				} else throw new StArcException("Invalid element: " + function.Name);
			}
		}

		//----------------------------------------------------------
		//
		// Member Variables
		//
		private string name;
		private string author;
		private string version;
		private string modTime;
		private string comments;
		
		private StArcFunctionTable functionTable;
	}

	/// <summary>
	/// A user-defined function: name, parameter names, source expression and, once compiled, its
	/// operations.
	/// </summary>
	public class StArcFunction {
		
		public StArcFunction() {
		}
		
		/// <summary>
		/// Create a new StArcFunction from the specified XML element
		/// </summary>
		/// <param name="xml"></param>
		public StArcFunction(XmlElement xml) {
			FromXml(xml);
		}
		
		/// <summary>
		/// Create a new user-defined expression function
		/// </summary>
		/// <param name="name">The name of the function</param>
		/// <param name="parms">An array of parameters</param>
		/// <param name="expr">The expression for the function</param>
		/// <param name="instrs">The (optional) pre-compiled operation</param>
		public StArcFunction(string name, string[] parms, string expr, StArcOperation[] instrs) {
			this.name = name;
			this.parameters = parms;
			this.expression = expr;
			this.operations = instrs;
		}

		/// <summary>
		/// Create a new user-defined expression function
		/// </summary>
		/// <param name="name">The name of the function</param>
		/// <param name="parms">An array of parameters</param>
		/// <param name="expr">The expression for the function</param>
		public StArcFunction(string name, string[] parms, string expr) : this(name, parms, expr, null) {}

		/// <summary>
		/// Create a new user-defined expression function
		/// </summary>
		/// <param name="name">The name of the function</param>
		public StArcFunction(string name) {
			this.name = name;
		}

		public string Name {
			get { return name; }
		}

		public string Library {
			get { return library; }
			set { library = value; }
		}

		public string Expression {
			get { return expression; }
			set { expression = value; }
		}

		[ Browsable(false) ]
		public StArcOperation[] Operations {
			get { return operations; }
			set { operations = value; }
		}

		[ Browsable(false) ]
		public string[] Parameters {
			get { return parameters; }
			set { parameters = value; }
		}

		[ Browsable(false) ]
		public int ParamCount {
			// Null parameters count as zero, so a function with no parameters may carry either
			// null or an empty array.
			get { return parameters == null ? 0 : parameters.Length; }
		}

		public string Comments {
			get { return comments; }
			set { comments = value; }
		}

		[ Browsable(false) ]
		public bool IsValid {
			// Valid only once compiled operations have been attached; loading from XML never sets
			// them.
			get { return operations != null; }
		}

		/// <summary>
		/// For example name "f" with parameters x and y gives "f(x, y)".
		/// </summary>
		public string GetSignature() {
			System.Text.StringBuilder sig = new System.Text.StringBuilder(name);
			sig.Append('(');
			if (parameters != null) {
			for(int i=0; i<parameters.Length; i++) {
				if (i != 0) sig.Append(", ");
				sig.Append(parameters[i]);
			}
			}
			sig.Append(')');
			return sig.ToString();
		}

		public override string ToString() {
			return GetSignature() + " = " + expression;
		}

		/// <summary>
		/// Equality is by name alone.
		/// </summary>
		public override bool Equals(object obj) {
			return obj != null && obj.GetType() == typeof(StArcFunction) ? ((StArcFunction)obj).Name == this.name : false;
		}
	
		public override int GetHashCode() {
			return name == null ? 0 : name.GetHashCode();
		}

		/// <summary>
		/// Extract the library and function name strings from a string 
		/// in the form of library.function
		/// </summary>
		/// <param name="funcName">Input string</param>
		/// <param name="libName">Destination for library name</param>
		/// <returns>True if something was found</returns>
		public static bool ParseLibraryDotName(ref string funcName, ref string libName) {
			int where = funcName.IndexOf('.');
			// A dot at position 0 or no dot at all counts as not found.
			if (where > 0) {
				libName = funcName.Substring(0, where);
				funcName = funcName.Substring(where+1);
			}	
			return where > 0;
		}


		//----------------------------------------------------------
		/// <summary>
		/// Save the function and its components to an XML element
		/// </summary>
		/// <param name="xml">The destination XML element</param>
		public void ToXml(XmlTextWriter xml) {
			xml.WriteStartElement("function");
			xml.WriteAttributeString("name", this.Name);
			xml.WriteAttributeString("expression", this.Expression);
			// The default library is "", which is not null, so the attribute is written even then.
			if (this.Library != null) xml.WriteAttributeString("library", this.Library);

			if (this.Comments != null) {
				xml.WriteStartElement("comments");
				xml.WriteValue(this.Comments);
				xml.WriteEndElement();
			}
			
			if (this.ParamCount > 0) {
				xml.WriteStartElement("parameters");
				foreach (string par in this.Parameters) {
					xml.WriteStartElement("parameter");
					xml.WriteAttributeString("name", par);
					xml.WriteEndElement();
				}
				xml.WriteEndElement();			
			}
			xml.WriteEndElement();
		}

		/// <summary>
		/// Load the function and its components from an XML element
		/// </summary>
		/// <param name="xml">The source XML element</param>
		public void FromXml(XmlElement xml) {
			if (xml.Name == "function") {
				name = xml.GetAttribute("name");
				// GetAttribute gives "" when the attribute is missing, matching the field's
				// default.
				library = xml.GetAttribute("library");
				Expression = xml.GetAttribute("expression");
				foreach(XmlElement element in xml.ChildNodes) {
					if (element.Name == "parameters") ReadParametersFromXml(element);
					else if (element.Name == "comments") this.Comments = element.InnerText;
					else throw new StArcException("Invalid element: " + element.Name);					
				}
			} else throw new StArcException("Invalid element: " + xml.Name);
		}

		private void ReadParametersFromXml(XmlElement xml) {
			int count = xml.ChildNodes.Count;
			// One slot per child node, so every child must be a parameter element or loading
			// stops.
			parameters = new string[count];
			for (int i=0; i < count; i++) {
				if (xml.ChildNodes[i].Name == "parameter")
					parameters[i] = ((XmlElement)xml.ChildNodes[i]).GetAttribute("name");
				else throw new StArcException("Error reading function. Expecting parameter not: " + name);
			}
		}
		
		//----------------------------------------------------------
		//
		// Member Variables
		//
		private string name;
		private string[] parameters;
		private string expression;
		private StArcOperation[] operations;
		private string comments;
		private string library = "";
	}
}
