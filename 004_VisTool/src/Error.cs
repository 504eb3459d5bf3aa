/*
 * Holds one reported problem: its mode, priority, where it arose (form, template, property, token)
 * and its message. When several errors come from evaluating one property, Index gives their order.
 * TokenError pairs such an error with a token.
 */
using System;

namespace VisTool
{
	public class Error
	{
		public ErrorMode mode;         
		public Priority priority;
		public string formName;
		public string templateName;
		public string propertyName;
		public string ErrorMessage;
		public Template tpl;
		public TplProperty tplProp;
		public Token token;
		public int Index = 0; // Sequence of error if multiple occured while eval. one property


		public Error(ErrorMode mode, Priority priority, string formName, string templateName, string propertyName, string errorMessage, Template tpl, TplProperty tplProp, Token t, int Index)
		{
			this.mode = mode;
			this.priority = priority;
			this.formName = formName;
			this.templateName = templateName;
			this.propertyName = propertyName;
			ErrorMessage = errorMessage;
			this.tpl = tpl;
			this.tplProp = tplProp;
			this.token = t;
			this.Index = Index;
		}
	}
	/// <summary>
	/// Carries a token next to the error, which also has a token field of its own.
	/// </summary>
	public class TokenError
	{
		public Error error;
		public Token t;
		public TokenError(Error e, Token t)
		{
			this.error = e;
			this.t = t;
		}
	}
}
