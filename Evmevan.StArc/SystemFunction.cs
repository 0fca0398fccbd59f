/*
 * Describes one built-in function by name, identifier and comment text; the public fields and
 * read-only properties expose the same values.
 */
namespace Evmevan.StArc {
	public class SystemFunction {
		public string name;
		public string comment;
		public StArcFunctionTable.SystemFunctionID id;

		public string Name { get { return name; } }
		public string Comments { get { return comment; } }
		public SystemFunction(string name, StArcFunctionTable.SystemFunctionID id, string comment) {
			this.name = name;
			this.id = id;
			this.comment = comment;
		}
	}
}
