/*
 * Carries the library's error messages, optionally wrapping an inner exception.
 */
using System;

namespace Evmevan.StArc {
	public class StArcException : System.ApplicationException {

		public StArcException(string msg) : base(msg) {}
		public StArcException(string msg, Exception e) : base(msg, e) {}
	}
}
