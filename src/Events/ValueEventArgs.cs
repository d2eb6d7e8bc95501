/*
 * Generic base for events carrying one value; unlike the constructor-set events, Value is publicly
 * settable.
 */
namespace Draberia.Events
{
	public abstract class ValueEventArgs<T>
	{
		public T Value { get; set; }
	}
}
