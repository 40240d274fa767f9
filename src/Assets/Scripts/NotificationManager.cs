using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

// Events between the managers: FireEvent calls the method of the event's name on each live subscriber, in the
// order they subscribed, with the data where the method takes a parameter.
public static class NotificationManager
{
	static readonly Dictionary<string, List<Component>> subscribers = new Dictionary<string, List<Component>>();

	public static void Subscribe( Component subscriber, string eventName )
	{
		List<Component> list;
		if( !subscribers.TryGetValue( eventName, out list ) )
		{
			list = new List<Component>();
			subscribers[eventName] = list;
		}
		list.Add( subscriber );
	}

	public static void FireEvent( string eventName, object data = null )
	{
		List<Component> list;
		if( !subscribers.TryGetValue( eventName, out list ) ) return;

		list.RemoveAll( subscriber => !subscriber );
		foreach( Component subscriber in list.ToArray() )
		{
			if( !subscriber ) continue;
			MethodInfo method = subscriber.GetType().GetMethod( eventName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic );
			if( method == null ) continue;
			method.Invoke( subscriber, method.GetParameters().Length == 1 ? new object[] { data } : null );
		}
	}
}
