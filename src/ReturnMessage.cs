/*
 * Builds the text replies sent back for commands, as either a single line or a brace-wrapped block
 * of lines that can nest other replies. A block is opened by BeginMultilineMessage, filled with
 * AddLine or AddMessage, and must be closed by EndMultilineMessage before Message is read.
 */
using System;
using System.Text;

namespace ObvaRo.BrimeFen
{
	public class ReturnMessage
	{
		private readonly string message;
		private readonly StringBuilder multilineMessage;
		private readonly bool isMultiline;
		/// <summary>
		/// Set once by EndMultilineMessage, and Message throws until it is true.
		/// </summary>
		private bool isMultilineTerminated;

		public ReturnMessage(string message)
		{
			this.message = message;
		}

		private ReturnMessage(StringBuilder multilineMessage)
		{
			this.multilineMessage = multilineMessage;
			this.isMultiline = true;
		}

		public string Message
		{
			get
			{
				if (isMultiline)
				{
					if (!this.isMultilineTerminated)
					{
						throw new Exception("Multi-line message has not yet been terminated.");
					}
					return this.multilineMessage.ToString();
				}
				// Single-line replies gain a trailing newline, so OK is sent as OK followed by one
				// line break.
				return this.message + "\n";
			}
		}

		public static ReturnMessage BeginMultilineMessage()
		{
			return new ReturnMessage(new StringBuilder("{\n"));
		}

		public void AddLine(string line)
		{
			if (!isMultiline)
			{
				throw new Exception("Need to have a multi-line message to add a line.");
			}
			this.multilineMessage.Append(line + "\n");
		}

		public void AddMessage(ReturnMessage msg)
		{
			if (msg == null)
			{
				return;
			}
			if (!isMultiline)
			{
				throw new Exception("Need to have a multi-line message to add a new message.");
			}

			if (msg.isMultiline && !msg.isMultilineTerminated)
			{
				msg.EndMultilineMessage();
			}
			// Message already ends in a newline, so AddLine leaves an empty line after the nested
			// reply.
			this.AddLine(msg.Message);
		}

		public ReturnMessage EndMultilineMessage()
		{
			if (!isMultilineTerminated)
			{
				this.multilineMessage.Append("}\n");
				this.isMultilineTerminated = true;
			}
			return this;
		}

		override public string ToString()
		{
			if (!isMultiline)
			{
				return this.message.Trim();
			}
			// We need to indent to help make the return message more readable
			var indented = new StringBuilder("\n");
			var curlyBraces = new[] { '{', '}' };

			foreach (var line in this.Message.Split('\n'))
			{
				// Brace lines get two spaces and content lines get four. For example, {, A, } each
				// followed by a newline becomes lines of two spaces plus {, four spaces plus A,
				// and two spaces plus }, then a last line of four spaces from the empty text after
				// the final newline.
				var indent = line.IndexOfAny(curlyBraces) == 0
					? "  "
					: "    ";

				indented.Append($"{indent}{line}\n");
			}

			return indented.ToString();
		}
	}
}
