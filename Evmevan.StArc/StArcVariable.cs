//
// StArcVariable.cs - Functional wrapper around a dictionary variable
// 

using System;
using System.Globalization;
using System.Xml;

namespace Evmevan.StArc
{
	/// <summary>
	/// StArcVariable - A write enabled variable value
	/// </summary>
	public class StArcVariable
	{
		/// <summary>
		/// Name is the variable's identity: Equals and GetHashCode compare only this field, so
		/// value, system flag and comments never affect equality.
		/// </summary>
		string				name;
		string				comments;
		double				val;
		bool				system;

		public StArcVariable(string name, bool system, double val, string comments)
		{
			this.name = name;
			this.val = val;
			this.system = system;
			this.comments = comments;
		}

		/// <summary>
		/// Comments stays null here, so ToXml writes no comments element for such a variable.
		/// </summary>
		public StArcVariable(string name, bool system, double val)
		{
			this.name = name;
			this.val = val;
			this.system = system;
		}

		/// <summary>
		/// Value starts at the default 0.0.
		/// </summary>
		public StArcVariable(string name, bool system)
		{
			this.name = name;
			this.system = system;
		}

		/// <summary>
		/// The system flag stays false, so IsSystem reports a non-system variable.
		/// </summary>
		public StArcVariable(string name, double val)
		{
			this.name = name;
			this.val = val;
		}

		/// <summary>
		/// Fills every field through FromXml, which throws StArcException unless the element is
		/// named "variable".
		/// </summary>
		public StArcVariable(XmlElement xml)
		{
			this.FromXml(xml);
		}

		public string Name 
		{ 
			get { return name; } 
		}

		public double Value
		{ 
			get { return val; } 
			set { val = value; } 
		}

		public bool IsSystem
		{ 
			get { return system; } 
		}

		public string Comments 
		{ 
			get { return comments; }
			set { comments = value; }
		}

		public override bool Equals(object obj)
		{
			// Requires the exact StArcVariable type, so an instance of a derived class never
			// compares equal even with the same name.
			return obj != null && obj.GetType() == typeof(StArcVariable) ? ((StArcVariable)obj).Name == name : false;
		}

		public override int GetHashCode()
		{
			// A null name hashes to 0, keeping the hash consistent with name-based Equals.
			return name == null ? 0 : name.GetHashCode();
		}

		#region Serialization

		/// <summary>
		/// Serialize instruction as XML
		/// </summary>
		/// <param name="xml">XML document to load from</param>
		public void ToXml(XmlTextWriter xml)
		{
			xml.WriteStartElement("variable");
			xml.WriteAttributeString("name", this.Name);
			// Invariant culture keeps the decimal point stable, so FromXml reads 2.5 back as 2.5
			// under any locale.
			xml.WriteAttributeString("value", Convert.ToString(this.Value, CultureInfo.InvariantCulture));
			xml.WriteAttributeString("system", Convert.ToString(this.IsSystem));
			if(this.Comments != null) 
			{
				xml.WriteStartElement("comments");
				xml.WriteValue(this.Comments);
				xml.WriteEndElement();
			}
			xml.WriteEndElement();
		}

		/// <summary>
		/// Serialize sections from XML
		/// </summary>
		/// <param name="xml">XML document to load from</param>
		public void FromXml(XmlElement xml)
		{
			if (xml.Name == "variable") 
			{
				this.name = xml.GetAttribute("name");
				this.val = Convert.ToDouble(xml.GetAttribute("value"), CultureInfo.InvariantCulture);
				this.system = Convert.ToBoolean(xml.GetAttribute("system"));
				// Only the first child is checked, so a comments element placed after other
				// children is ignored.
				if (xml.FirstChild != null && xml.FirstChild.Name == "comments")
					this.Comments = xml.FirstChild.InnerText;
			} 
			else 
			{
				throw new StArcException("Invalid element: " + xml.Name);
			}
		}
		#endregion
	}
}
