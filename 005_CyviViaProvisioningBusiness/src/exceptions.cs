/*
 * Declares two exception types that only pass a message to ApplicationException, adding no state.
 */
using System;

namespace CyviVia.Provisioning.Business
{
	public class TemplateOSChangedException:System.ApplicationException
	{
		public TemplateOSChangedException(string msg):base(msg)
		{
		}
	}
	public class TemplateFrozenException:System.ApplicationException
	{
		public TemplateFrozenException(string msg):base(msg)
		{
		}
	}
}
