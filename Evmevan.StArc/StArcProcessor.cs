/*
 * Runs compiled expression code on a stack machine: Process clears the local heap, executes an
 * instruction array from index 0 and returns the top of the double stack. Execute is re-entered
 * for subroutine branches and user-function calls, each taking the current heap top as its frame
 * base and releasing it at OP_RET. Globals live in a dictionary shared with the function table,
 * and locals in a fixed heap of 64 doubles relative to the frame base.
 */
using System;
using System.Collections;
using System.Xml;
using System.Collections.Generic;

namespace Evmevan.StArc {
	public class StArcProcessor {

		public enum OperationCode {
			OP_NOP, OP_PUSH, OP_PUSHA, OP_POP,
			OP_ADD, OP_SUB, OP_MUL, OP_DIV, OP_MOD,
			OP_LT, OP_LTE, OP_GT, OP_GTE, OP_EQ, OP_NEQ,
			OP_ALLOC, OP_STORE, OP_FETCH,
			OP_BRA, OP_BSR, OP_BEQ, OP_BNE, OP_JSR, OP_SYS, OP_RET
		}

		private const string ERR_UNDEFINED_OP =		"Processor Error: Undefined operation: ";
		private const string ERR_UNDEFINED_VAR =	"Processor Error: Undefined variable: ";
		private const string ERR_UNDEFINED_FUNC =	"Processor Error: Undefined function: ";
		
		private const int  PUSHA_BASE = -1;
		private const int  PUSHA_PC = -2;	
		public  const char LOCAL_FLAG = '$';
		
		//
		// Private Member Variables
		//
		private Dictionary<string, StArcVariable> variables;	// Variable hash table
		private StArcFunctionTable functions;				
		private Stack<double> stack;

		private double[] heap;
		private int heapTop;

		public StArcProcessor() {
			stack = new Stack<double>(16);
			heap = new double[64];
			
			variables = new Dictionary<string, StArcVariable>(16);
			// The table gets the same dictionary object, so variables it sees and those stored
			// here are one set.
			functions = new StArcFunctionTable(this.variables);
		}

		public StArcFunctionTable Functions { get { return functions; } }
		public Dictionary<string, StArcVariable> Variables { get { return variables; } }

		public double Process(StArcOperation[] array)
		{
			heapTop = 0;
			Execute(array, 0);
			return stack.Pop();
		}

		private void Execute(StArcOperation[] array, int offset) {
			StArcOperation instr;
			double operand;
			int location;
			
			// Locals written in this call are addressed from this base; OP_RET sets heapTop back
			// to it, releasing any slots OP_ALLOC added here.
			int localHeapBase = heapTop;	// Snapshot for function call local variables
			
			int IP = offset;				// Execution index
			// The loop leaves only through OP_RET or an exception, so every path through an
			// instruction array has to end in OP_RET.
			while(true) {
				instr = array[IP++];  	// Get next instruction
				switch(instr.opCode) {
					case OperationCode.OP_NOP :						
						break;

					case OperationCode.OP_PUSH :
						operand = ((StArcOperationDouble)instr).data;
						stack.Push(operand);
						break;
					
					case OperationCode.OP_POP :
						stack.Pop();
						break;		

					case OperationCode.OP_ADD : 
						stack.Push(stack.Pop() + stack.Pop());
						break;
						
					case OperationCode.OP_SUB : 
						// The top of the stack is the right-hand operand: pushing 5 then 3 and
						// running OP_SUB leaves 2. DIV, MOD and the comparisons use the same
						// order.
						operand = stack.Pop();
						stack.Push(stack.Pop() - operand);
						break;
						
					case OperationCode.OP_MUL : 
						stack.Push(stack.Pop() * stack.Pop());
						break;
						
					case OperationCode.OP_DIV : 
						operand = stack.Pop();
						stack.Push(stack.Pop() / operand);
						break;
						
					case OperationCode.OP_MOD : 
						operand = stack.Pop();
						// Both operands are truncated to long first, so 7.9 mod 3.2 is computed as
						// 7 % 3 = 1; a divisor that truncates to 0 raises DivideByZeroException.
						stack.Push((long)stack.Pop() % (long)operand);
						break;
						
					case OperationCode.OP_LT : 
						operand = stack.Pop();
						stack.Push(stack.Pop() < operand ? 1 : 0);
						break;
						
					case OperationCode.OP_LTE : 
						operand = stack.Pop();
						stack.Push(stack.Pop() <= operand ? 1 : 0);
						break;
						
					case OperationCode.OP_GT : 
						operand = stack.Pop();
						stack.Push(stack.Pop() > operand ? 1 : 0);
						break;
						
					case OperationCode.OP_GTE : 
						operand = stack.Pop();
						stack.Push(stack.Pop() >= operand ? 1 : 0);
						break;
						
					case OperationCode.OP_EQ : 
						operand = stack.Pop();
						stack.Push(operand == stack.Pop() ? 1 : 0);
						break;
						
					case OperationCode.OP_NEQ : 
						operand = stack.Pop();
						stack.Push(operand == stack.Pop() ? 0 : 1);
						break;

					case OperationCode.OP_ALLOC:
						heapTop += (int)((StArcOperationDouble)instr).data;
						break;

					case OperationCode.OP_STORE:
						// Peek leaves the stored value on the stack, so an assignment also yields
						// its value as a result.
						StoreVariable(((StArcOperationString)instr).data, stack.Peek(), localHeapBase);
						break;

					case OperationCode.OP_FETCH :
						stack.Push(FetchVariable(((StArcOperationString)instr).data, localHeapBase));
						break;

					case OperationCode.OP_BRA :
						location = (int)((StArcOperationDouble)instr).data;
						IP = location;
						break;

					case OperationCode.OP_BSR :
						location = (int)((StArcOperationDouble)instr).data;
						// Runs the subroutine in a nested Execute with a new frame base, then
						// continues after the OP_BSR once that call returns.
						Execute(array, location);
						break;

					case OperationCode.OP_BEQ :
						location = (int)((StArcOperationDouble)instr).data;
						// Pops one value and compares it with the value beneath, which stays on
						// the stack for the code at either target.
						if (stack.Pop() == stack.Peek()) IP = location;
						break;

					case OperationCode.OP_BNE :
						location = (int)((StArcOperationDouble)instr).data;
						if (stack.Pop() != stack.Peek()) IP = location; 
						break;

					case OperationCode.OP_JSR :
						// The function is looked up by name on every call and its operations run
						// from index 0 in a nested frame.
						Execute(GetFunctionInstructions(((StArcOperationString)instr).data), 0);
						break;

					case OperationCode.OP_SYS:
						// The operand's number is cast to a system function identifier; the table
						// receives the live stack and its return value is pushed.
						stack.Push(functions.CallSystemFunction((StArcFunctionTable.SystemFunctionID)((StArcOperationDouble)instr).data, stack));
						break;
						
					case OperationCode.OP_RET:
						heapTop = localHeapBase;	// restore previous heap, quietly deallocating
						return;
						
					default: throw new StArcException(ERR_UNDEFINED_OP);
				}
			}
		}
		
		//----------------------------------------------------------
		//
		// Variable Resolution
		//
		private void StoreVariable(string name, double val, int heapBase) {
			if (name[0] == LOCAL_FLAG) {		// Local variable
				// A local name is LOCAL_FLAG followed by a character whose code is the slot
				// offset, so a second character of code 2 addresses heap[heapBase + 2].
				heap[heapBase + name[1]] = val;
				
			} else {	// Global variable
				// Storing to an unknown global creates it, while fetching one throws
				// ERR_UNDEFINED_VAR.
				if (variables.ContainsKey(name)) variables[name].Value = val;
				else variables.Add(name, new StArcVariable(name, val));
			}
		}		

		private double FetchVariable(string name, int heapBase) {
			double val;
			if (name[0] == LOCAL_FLAG) {		// local variable
				val = heap[heapBase + name[1]];
			} else {
				if (variables.ContainsKey(name))
					val = variables[name].Value;
				else throw new StArcException(ERR_UNDEFINED_VAR + name);
			}
			return val;
		}
		
		private StArcOperation[] GetFunctionInstructions(string name) {
			StArcFunction function = functions.GetFunction(name);
			if (function != null) return function.Operations;
			else throw new StArcException(ERR_UNDEFINED_FUNC + name);
		}
		
		//
		// XML
		//
		
		public void ToXml(XmlTextWriter xml) {
			xml.WriteStartElement("starc-processor");
			xml.WriteAttributeString("radians", Convert.ToString(this.Functions.IsRadians));
			
			//
			// Variables
			//
			xml.WriteStartElement("variables");
			foreach (StArcVariable var in this.Variables.Values) var.ToXml(xml);

			xml.WriteEndElement();
			
			//
			// Function Libraries
			//
			Functions.ToXml(xml);
			
			xml.WriteEndElement();
		}
		
		/// <summary>
		/// Restore a solution from the specified XML element
		/// </summary>
		/// <param name="xml">Pointer to the xml data source</param>
		public void FromXml(XmlElement xml) {
			if (xml.Name == "starc-processor") {
				this.Functions.IsRadians = Convert.ToBoolean(xml.GetAttribute("radians"));
				
				// Children other than variables and function-libraries are ignored here, whereas
				// ReadVariablesFromXml rejects any non-variable child.
				foreach(XmlElement element in xml.ChildNodes) {
					if (element.Name == "variables") ReadVariablesFromXml(element);
					else if (element.Name == "function-libraries") Functions.FromXml(element);
				}
			
			} else throw new StArcException("Invalid element: " +  xml.Name);			
		}
			
		//
		// Variables
		//
		private void ReadVariablesFromXml(XmlElement xml) {
			StArcVariable var;
			
			foreach(XmlElement element in xml.ChildNodes) {
				if (element.Name == "variable") {
					var = new StArcVariable(element);
					// A variable already present keeps its object and only takes the loaded value,
					// so references held elsewhere still see it.
					if (!Variables.ContainsKey(var.Name)) Variables.Add(var.Name, var);
					else Variables[var.Name].Value = var.Value;
				
				} else throw new StArcException("Invalid element: " + element.Name);
			}
		}
	}
}
