/*
 * Exception type that carries only a message string, passed to the base Exception.
 */
using System;

namespace FourPortViewer
{
	public class CommPortException : Exception
	{
		public CommPortException(string desc)
			: base(desc)
		{
		}
	}
}
