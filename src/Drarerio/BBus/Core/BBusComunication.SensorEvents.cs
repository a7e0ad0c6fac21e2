/*
 * Exposes six sensor-related events of the bus communication class, each with hand-written add and
 * remove accessors over its own delegate field. Every accessor runs the same lock-free loop: read
 * the field, build a combined or reduced delegate, and publish it with Interlocked.CompareExchange
 * only if the field has not changed meanwhile. Delegates are immutable, so a reader that copies a
 * field before invoking it sees a consistent invocation list even while other threads subscribe or
 * unsubscribe. The accessors share no state with each other, since each touches only its own
 * field.
 */
namespace Drarerio.BBus.Core
{
  using System;
  using System.Threading;

  public partial class BBusComunication : ComClass1Interface
  {
	/// <summary>
	/// Subscriptions are kept in findNewSubscribers, and this accessor pair is the template the
	/// other five repeat with their own field and delegate type.
	/// </summary>
	public event SensorFindNewHandler SensorFindNewEvent
	{
	  add
	  {
		// This is the first snapshot of the field; later iterations reuse the value
		// CompareExchange returned instead of reading the field again.
		SensorFindNewHandler sensorFindNewEvent = this.findNewSubscribers;
		SensorFindNewHandler sensorFindNewHandler;
		do
		{
		  // The expected value and the base for Combine are the same snapshot, so the new list is
		  // built from exactly what the swap checks against.
		  SensorFindNewHandler left = sensorFindNewHandler = sensorFindNewEvent;
		  // CompareExchange stores the new list only if the field still holds the snapshot, and it
		  // returns what the field held. For example, if A was read but another thread has since
		  // made the field A+B, the swap fails, A+B is returned and the loop rebuilds A+B+value,
		  // so no handler is lost. Combining with a null value leaves the list unchanged.
		  sensorFindNewEvent = Interlocked.CompareExchange<SensorFindNewHandler>(ref this.findNewSubscribers, (SensorFindNewHandler)Delegate.Combine(left, value), sensorFindNewHandler);
		}
		while (!ReferenceEquals(sensorFindNewEvent, sensorFindNewHandler));
	  }

	  remove
	  {
		SensorFindNewHandler sensorFindNewEvent = this.findNewSubscribers;
		SensorFindNewHandler sensorFindNewHandler;
		do
		{
		  SensorFindNewHandler left = sensorFindNewHandler = sensorFindNewEvent;
		  // Delegate.Remove drops the last occurrence of value's invocation list, so a handler
		  // subscribed twice needs two removals. Removing a handler that is absent leaves the list
		  // as it was, and removing the only handler stores null.
		  sensorFindNewEvent = Interlocked.CompareExchange<SensorFindNewHandler>(ref this.findNewSubscribers, 
			  (SensorFindNewHandler)Delegate.Remove(left, value), 
			  sensorFindNewHandler);
		}
		while (!ReferenceEquals(sensorFindNewEvent, sensorFindNewHandler));
	  }
	}

	/// <summary>
	/// This uses the same compare-and-swap pattern over enrollSubscribers.
	/// </summary>
	public event SensorEnrollHandler SensorEnrollEvent
	{
	  add
	  {
		SensorEnrollHandler sensorEnrollEvent = this.enrollSubscribers;
		SensorEnrollHandler sensorEnrollHandler;
		do
		{
		  SensorEnrollHandler left = sensorEnrollHandler = sensorEnrollEvent;
		  sensorEnrollEvent = Interlocked.CompareExchange<SensorEnrollHandler>(ref this.enrollSubscribers, (SensorEnrollHandler)Delegate.Combine(left, value), sensorEnrollHandler);
		}
		while (!ReferenceEquals(sensorEnrollEvent, sensorEnrollHandler));
	  }

	  remove
	  {
		SensorEnrollHandler sensorEnrollEvent = this.enrollSubscribers;
		SensorEnrollHandler sensorEnrollHandler;
		do
		{
		  SensorEnrollHandler left = sensorEnrollHandler = sensorEnrollEvent;
		  sensorEnrollEvent = Interlocked.CompareExchange<SensorEnrollHandler>(ref this.enrollSubscribers, (SensorEnrollHandler)Delegate.Remove(left, value), sensorEnrollHandler);
		}
		while (!ReferenceEquals(sensorEnrollEvent, sensorEnrollHandler));
	  }
	}

	/// <summary>
	/// This uses the same pattern over luxChangedSubscribers.
	/// </summary>
	public event SensorLuxChangedHandler SensorLuxEvent
	{
	  add
	  {
		SensorLuxChangedHandler sensorLuxEvent = this.luxChangedSubscribers;
		SensorLuxChangedHandler sensorLuxChangedHandler;
		do
		{
		  SensorLuxChangedHandler left = sensorLuxChangedHandler = sensorLuxEvent;
		  sensorLuxEvent = Interlocked.CompareExchange<SensorLuxChangedHandler>(ref this.luxChangedSubscribers, (SensorLuxChangedHandler)Delegate.Combine(left, value), sensorLuxChangedHandler);
		}
		while (!ReferenceEquals(sensorLuxEvent, sensorLuxChangedHandler));
	  }

	  remove
	  {
		SensorLuxChangedHandler sensorLuxEvent = this.luxChangedSubscribers;
		SensorLuxChangedHandler sensorLuxChangedHandler;
		do
		{
		  SensorLuxChangedHandler left = sensorLuxChangedHandler = sensorLuxEvent;
		  sensorLuxEvent = Interlocked.CompareExchange<SensorLuxChangedHandler>(ref this.luxChangedSubscribers, (SensorLuxChangedHandler)Delegate.Remove(left, value), sensorLuxChangedHandler);
		}
		while (!ReferenceEquals(sensorLuxEvent, sensorLuxChangedHandler));
	  }
	}

	/// <summary>
	/// This uses the same pattern over pirSubscribers.
	/// </summary>
	public event SensorPirHandler SensorPirEvent
	{
	  add
	  {
		SensorPirHandler sensorPirEvent = this.pirSubscribers;
		SensorPirHandler sensorPirHandler;
		do
		{
		  SensorPirHandler left = sensorPirHandler = sensorPirEvent;
		  sensorPirEvent = Interlocked.CompareExchange<SensorPirHandler>(ref this.pirSubscribers, 
			  (SensorPirHandler)Delegate.Combine(left, value), 
			  sensorPirHandler);
		}
		while (!ReferenceEquals(sensorPirEvent, sensorPirHandler));
	  }

	  remove
	  {
		SensorPirHandler sensorPirEvent = this.pirSubscribers;
		SensorPirHandler sensorPirHandler;
		do
		{
		  SensorPirHandler left = sensorPirHandler = sensorPirEvent;
		  sensorPirEvent = Interlocked.CompareExchange<SensorPirHandler>(ref this.pirSubscribers, 
			  (SensorPirHandler)Delegate.Remove(left, 
			  value), 
			  sensorPirHandler);
		}
		while (!ReferenceEquals(sensorPirEvent, sensorPirHandler));
	  }
	}

	/// <summary>
	/// This uses the same pattern over sensorStartEnrollCallback, which is the field both accessors
	/// swap even though its name differs from the event's.
	/// </summary>
	public event SensorStartEnrollProcedure SensorStartEnrollProcedureEvent
	{
	  add
	  {
		SensorStartEnrollProcedure enrollProcedureEvent = this.sensorStartEnrollCallback;
		SensorStartEnrollProcedure enrollProcedure;
		do
		{
		  SensorStartEnrollProcedure left = enrollProcedure = enrollProcedureEvent;
		  enrollProcedureEvent = Interlocked.CompareExchange<SensorStartEnrollProcedure>(ref this.sensorStartEnrollCallback, (SensorStartEnrollProcedure)Delegate.Combine(left, value), enrollProcedure);
		}
		while (!ReferenceEquals(enrollProcedureEvent, enrollProcedure));
	  }

	  remove
	  {
		SensorStartEnrollProcedure enrollProcedureEvent = this.sensorStartEnrollCallback;
		SensorStartEnrollProcedure enrollProcedure;
		do
		{
		  SensorStartEnrollProcedure left = enrollProcedure = enrollProcedureEvent;
		  enrollProcedureEvent = Interlocked.CompareExchange<SensorStartEnrollProcedure>(ref this.sensorStartEnrollCallback, 
			  (SensorStartEnrollProcedure)Delegate.Remove(left, 
			  value), 
			  enrollProcedure);
		}
		while (!ReferenceEquals(enrollProcedureEvent, enrollProcedure));
	  }
	}

	/// <summary>
	/// This uses the same pattern over sensorTemperatureHandler. The loop ends once CompareExchange
	/// returns the same reference as the snapshot, which means the write took effect.
	/// </summary>
	public event SensorTemperatureChangedHandler SensorTemperatureEvent
	{
	  add
	  {
		SensorTemperatureChangedHandler changedHandler = this.sensorTemperatureHandler;
		SensorTemperatureChangedHandler changedHandler1;
		do
		{
		  SensorTemperatureChangedHandler left = changedHandler1 = changedHandler;
		  changedHandler = Interlocked.CompareExchange<SensorTemperatureChangedHandler>(ref this.sensorTemperatureHandler, 
			  (SensorTemperatureChangedHandler)Delegate.Combine(left, value), 
			  changedHandler1);
		}
		while (!ReferenceEquals(changedHandler, changedHandler1));
	  }

	  remove
	  {
		SensorTemperatureChangedHandler changedHandler = this.sensorTemperatureHandler;
		SensorTemperatureChangedHandler changedHandler1;
		do
		{
		  SensorTemperatureChangedHandler left = changedHandler1 = changedHandler;
		  changedHandler = Interlocked.CompareExchange<SensorTemperatureChangedHandler>(ref this.sensorTemperatureHandler, 
			  (SensorTemperatureChangedHandler)Delegate.Remove(left, 
			  value), 
			  changedHandler1);
		}
		while (!ReferenceEquals(changedHandler, changedHandler1));
	  }
	}
  }
}
