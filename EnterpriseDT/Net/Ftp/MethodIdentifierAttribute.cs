using System;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// Marks a method of a connection as the one a task with the given
	/// <see cref="MethodIdentifier"/> and argument types runs.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, Inherited = true)]
	public class MethodIdentifierAttribute : Attribute
	{
		private MethodIdentifier identifier;
		private Type[] argumentTypes;

		/// <summary>
		/// Creates the attribute.
		/// </summary>
		/// <param name="identifier">the operation the method performs</param>
		/// <param name="argumentTypes">the types of the method's arguments</param>
		public MethodIdentifierAttribute(MethodIdentifier identifier, params Type[] argumentTypes)
		{
			this.identifier = identifier;
			this.argumentTypes = argumentTypes;
		}

		/// <summary>
		/// The operation the method performs.
		/// </summary>
		public MethodIdentifier Identifier
		{
			get { return identifier; }
		}

		/// <summary>
		/// The types of the method's arguments.
		/// </summary>
		public Type[] ArgumentTypes
		{
			get { return argumentTypes; }
		}
	}
}
