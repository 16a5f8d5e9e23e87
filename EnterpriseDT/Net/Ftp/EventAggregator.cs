using System;
using System.Collections;
using System.Reflection;
using System.Runtime.ExceptionServices;
using EnterpriseDT.Util.Debug;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// Passes the events of the pool's clones to the handlers registered on the main connection,
	/// so a transfer run on a clone is seen as if the main connection had run it (the sender is the
	/// clone). Handlers are looked up when the clone raises the event, so handlers added to the
	/// main connection later are reached too.
	/// </summary>
	internal class EventAggregator
	{
		private Logger log = Logger.GetLogger("EventAggregator");

		private ExFTPConnection master;

		/// <summary>
		/// Forwarding handlers added to each attached clone, by clone.
		/// </summary>
		private Hashtable attached = new Hashtable();

		/// <summary>
		/// Events of a clone passed to the main connection. The task, synchronisation and
		/// property-file events are raised by the main connection itself.
		/// </summary>
		private static string[] connectionEvents = {
			"CommandSent", "ReplyReceived", "BytesTransferred", "Error",
			"Uploaded", "Downloaded", "Deleted", "RenamedFile", "CreatedDirectory",
			"DeletingDirectory", "DeletedDirectory", "DirectoryListed"
		};

		internal EventAggregator(ExFTPConnection master)
		{
			this.master = master;
		}

		/// <summary>
		/// Names of the events passed on; subclasses add their connection's own events.
		/// </summary>
		protected virtual string[] EventNames
		{
			get { return connectionEvents; }
		}

		/// <summary>
		/// Starts passing the clone's events to the main connection's handlers.
		/// </summary>
		internal void Attach(ExFTPConnection clone)
		{
			lock (attached)
			{
				if (attached.ContainsKey(clone))
					return;
				ArrayList handlers = new ArrayList();
				foreach (string name in EventNames)
				{
					EventInfo eventInfo = clone.GetType().GetEvent(name);
					if (eventInfo == null)
						continue;
					Forwarder forwarder = new Forwarder(master, name);
					Delegate handler = Delegate.CreateDelegate(eventInfo.EventHandlerType, forwarder, typeof(Forwarder).GetMethod("Forward"));
					eventInfo.AddEventHandler(clone, handler);
					handlers.Add(new object[] { eventInfo, handler });
				}
				attached[clone] = handlers;
				log.Debug("Attached {0} events of connection {1}", handlers.Count, clone.GetInstanceNumber());
			}
		}

		/// <summary>
		/// Stops passing the clone's events on.
		/// </summary>
		internal void Detach(ExFTPConnection clone)
		{
			lock (attached)
			{
				ArrayList handlers = (ArrayList)attached[clone];
				if (handlers == null)
					return;
				foreach (object[] pair in handlers)
					((EventInfo)pair[0]).RemoveEventHandler(clone, (Delegate)pair[1]);
				attached.Remove(clone);
				log.Debug("Detached events of connection {0}", clone.GetInstanceNumber());
			}
		}

		/// <summary>
		/// Raises one event of the main connection with a clone's sender and arguments.
		/// </summary>
		private class Forwarder
		{
			private ExFTPConnection master;

			private FieldInfo field;

			internal Forwarder(ExFTPConnection master, string eventName)
			{
				this.master = master;
				// An event's handlers are held in a field of the event's name (of any case) in
				// the class that declares it.
				for (Type type = master.GetType(); type != null && field == null; type = type.BaseType)
					field = type.GetField(eventName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly | BindingFlags.IgnoreCase);
			}

			public void Forward(object sender, EventArgs e)
			{
				Delegate handlers = field != null ? field.GetValue(master) as Delegate : null;
				if (handlers == null)
					return;
				try
				{
					handlers.DynamicInvoke(sender, e);
				}
				catch (TargetInvocationException ex)
				{
					// the handler's own exception, not reflection's wrapper
					ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
				}
			}
		}
	}
}
