/*
 * Attribute that tags a property with an integer order value, which can be read and written.
 */
using System;

namespace EnterpriseDT.Net.Ftp
{
	public class PropertyOrderAttribute: Attribute
	{
		private int order;

		public PropertyOrderAttribute(int order)
		{
			this.order = order;
		}

		public int Order
		{
			get { return order; }
			set { order = value; }
		}
	}
}
