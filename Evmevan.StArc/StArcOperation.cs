/*
 * Base processor instruction, holding nothing but its operation code.
 */
namespace Evmevan.StArc {
	public class StArcOperation {

		public StArcProcessor.OperationCode opCode;

		public StArcOperation(StArcProcessor.OperationCode opCode) {
			this.opCode = opCode;
		}
	}
}
