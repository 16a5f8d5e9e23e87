/*
 * Lets FTP components placed on the same designer surface find one another and link together.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using EnterpriseDT.Net.Ftp;

namespace EnterpriseDT.Net.Ftp
{
	public interface IFTPComponent: IComponent
	{
		void LinkComponent(IFTPComponent component);
	}
}

namespace DesignTimeSupport
{
	internal class DesignTimeHelper
	{
		/// <summary>
		/// Works only in design mode with a container. The given component is passed to every other
		/// IFTPComponent there, not the reverse.
		/// </summary>
		public static void LinkComponents(ISite site, IFTPComponent component)
		{
			if (site == null || !site.DesignMode || site.Container == null) return;
			foreach (object _component in site.Container.Components)
				if (_component != component && _component is IFTPComponent)
					((IFTPComponent)_component).LinkComponent(component);
		}

		public static Component FindComponentOfType(ISite site, Type type)
		{
			// Returns the first component of the type in container order, with no design-mode
			// check.
			if (site == null || site.Container == null) return null;
			foreach (object _component in site.Container.Components)
				if (type.IsInstanceOfType(_component))
					return (Component)_component;
			return null;
		}
	}
}
