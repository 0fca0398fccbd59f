/*
 * Instruction with a numeric operand: constant, allocation size, target or system id.
 */
namespace Evmevan.StArc {
	public class StArcOperationDouble : StArcOperation {

		public double data;

		public StArcOperationDouble(StArcProcessor.OperationCode opCode, double data) : base(opCode) {
			this.data = data;
		}
	}
}
