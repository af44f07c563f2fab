/*
 * Both values are set once in the constructor; their setters are private.
 */
namespace Alnotor.Licensing.LM
{
	/// <summary>A pair of values.</summary>
	public class Pair<T1, T2>
	{
		public Pair(T1 first, T2 second)
		{
			First = first;
			Second = second;
		}

		public T1 First { get; private set; }
		public T2 Second { get; private set; }
	}
}
