/*
 * Counts how often each integer occurs in a Hashtable and returns the value seen most often;
 * GetMostFrequent throws when nothing has been counted.
 */
using System;
using System.Collections;
namespace FrequencyCounting
{
	class FrequencyCounter
	{
		Hashtable counts;

		internal FrequencyCounter()
		{
			counts = new Hashtable();
		}

		internal void Increment(int value)
		{
			object current = counts[value];
			if (current == null)
			{
				counts[value] = 1;
			}
			else
			{
				counts[value] = (int) current + 1;
			}
		}

		internal int GetMostFrequent()
		{
			if (counts.Count == 0)
			{
				throw new Exception();
			}
			System.Collections.IEnumerator keys = counts.Keys.GetEnumerator();
			int bestCount = -1;
			int bestValue = -1;
			while (keys.MoveNext())
			{
				int key = (int) keys.Current;
				int count = (int) counts[key];
				// Strict comparison keeps the first key enumerated among ties, and Hashtable does
				// not specify its enumeration order.
				if (count > bestCount)
				{
					bestCount = count;
					bestValue = key;
				}
			}
			return bestValue;
		} 
	}
}
