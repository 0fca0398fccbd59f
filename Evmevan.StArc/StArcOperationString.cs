/*
 * Instruction with a string operand: variable name or called function name.
 */
namespace Evmevan.StArc {
	public class StArcOperationString : StArcOperation {
		
		public string data;

		public StArcOperationString(StArcProcessor.OperationCode opCode, string data) : base(opCode) {
			this.data = data;
		}
	}
}
