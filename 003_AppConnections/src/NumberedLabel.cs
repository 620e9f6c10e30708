/*
 * Declares a sealed internal ScpException subclass whose only member forwards a code and message
 * to the base constructor.
 */
namespace App.Connections {
	internal sealed class NumberedLabel : ScpException {
        public NumberedLabel(int code, string message) : base(code, message){ }
	}
}
