// Stand-in for the Mechanical library: Mechanical.Collections (read-only list/collection/dictionary views, List.Wrapper, ListDictionary).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Mechanical.Conditions;

namespace Mechanical.Collections
{
	public static class CollectionsExtensions
	{
		public static bool NullOrEmpty<T>(this IEnumerable<T> sequence)
		{
			if (sequence is null)
				return true;
			using (var e = sequence.GetEnumerator())
				return !e.MoveNext();
		}
	}

	// A dictionary that keeps its entries in insertion order (Keys, Values and enumeration follow it).
	public class ListDictionary<TKey, TValue> : IDictionary<TKey, TValue>
	{
		private readonly List<KeyValuePair<TKey, TValue>> items = new List<KeyValuePair<TKey, TValue>>();
		private readonly IEqualityComparer<TKey> comparer;

		public ListDictionary(IEqualityComparer<TKey> comparer)
		{
			this.comparer = comparer ?? EqualityComparer<TKey>.Default;
		}

		private int IndexOf(TKey key)
		{
			if (key is null)
				throw new ArgumentNullException(nameof(key));
			for (int i = 0; i < items.Count; i++)
				if (comparer.Equals(items[i].Key, key))
					return i;
			return -1;
		}

		public TValue this[TKey key]
		{
			get
			{
				int i = IndexOf(key);
				if (i < 0)
					throw new KeyNotFoundException().Store(nameof(key), key);
				return items[i].Value;
			}
			set
			{
				int i = IndexOf(key);
				if (i < 0)
					items.Add(new KeyValuePair<TKey, TValue>(key, value));
				else
					items[i] = new KeyValuePair<TKey, TValue>(items[i].Key, value);
			}
		}

		public ICollection<TKey> Keys => items.Select(p => p.Key).ToList().AsReadOnly();
		public ICollection<TValue> Values => items.Select(p => p.Value).ToList().AsReadOnly();
		public int Count => items.Count;
		public bool IsReadOnly => false;

		public bool TryGetValue(TKey key, out TValue value)
		{
			int i = IndexOf(key);
			value = i < 0 ? default(TValue) : items[i].Value;
			return i >= 0;
		}

		public bool ContainsKey(TKey key) => IndexOf(key) >= 0;

		public void Add(TKey key, TValue value)
		{
			if (IndexOf(key) >= 0)
				throw new ArgumentException("An item with the same key has already been added!").Store(nameof(key), key);
			items.Add(new KeyValuePair<TKey, TValue>(key, value));
		}

		public void Add(KeyValuePair<TKey, TValue> item) => Add(item.Key, item.Value);

		public void Clear() => items.Clear();

		public bool Contains(KeyValuePair<TKey, TValue> item)
		{
			int i = IndexOf(item.Key);
			return i >= 0 && EqualityComparer<TValue>.Default.Equals(items[i].Value, item.Value);
		}

		public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex) => items.CopyTo(array, arrayIndex);

		public bool Remove(TKey key)
		{
			int i = IndexOf(key);
			if (i < 0)
				return false;
			items.RemoveAt(i);
			return true;
		}

		public bool Remove(KeyValuePair<TKey, TValue> item) => Contains(item) && Remove(item.Key);

		public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => items.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}

namespace Mechanical.Collections.ReadOnlyList
{
	public abstract class Base<T> : IReadOnlyList<T>
	{
		public abstract int Count { get; }
		public abstract T this[int index] { get; }
		public abstract IEnumerator<T> GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

		public bool Contains(T item)
		{
			var comparer = EqualityComparer<T>.Default;
			for (int i = 0; i < Count; i++)
				if (comparer.Equals(this[i], item))
					return true;
			return false;
		}
	}

	// A live read-only view: changes to the wrapped list show through.
	public class Wrapper<T> : Base<T>
	{
		protected readonly IList<T> Items;

		public Wrapper()
			: this(new List<T>())
		{
		}

		public Wrapper(int capacity)
			: this(new List<T>(capacity))
		{
		}

		public Wrapper(IList<T> list)
		{
			Items = list ?? throw new ArgumentNullException(nameof(list));
		}

		public override int Count => Items.Count;
		public override T this[int index] => Items[index];
		public override IEnumerator<T> GetEnumerator() => Items.GetEnumerator();
	}
}

namespace Mechanical.Collections.List
{
	// A list whose inserts pass through the OnAdding hook first.
	public class Wrapper<T> : IList<T>
	{
		protected readonly List<T> Items = new List<T>();

		public Wrapper()
		{
		}

		// Called before an item is inserted at index; throw to refuse it.
		protected virtual void OnAdding(int index, T item)
		{
		}

		public T this[int index]
		{
			get => Items[index];
			set
			{
				OnAdding(index, value);
				Items[index] = value;
			}
		}

		public int Count => Items.Count;
		public bool IsReadOnly => false;

		public void Add(T item) => Insert(Items.Count, item);

		public void Insert(int index, T item)
		{
			OnAdding(index, item);
			Items.Insert(index, item);
		}

		public void Clear() => Items.Clear();
		public bool Contains(T item) => Items.Contains(item);
		public void CopyTo(T[] array, int arrayIndex) => Items.CopyTo(array, arrayIndex);
		public int IndexOf(T item) => Items.IndexOf(item);
		public bool Remove(T item) => Items.Remove(item);
		public void RemoveAt(int index) => Items.RemoveAt(index);
		public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}

namespace Mechanical.Collections.ReadOnlyCollection
{
	// A live read-only view of a collection.
	public class Wrapper<T> : IReadOnlyCollection<T>
	{
		private readonly ICollection<T> collection;

		public Wrapper(ICollection<T> collection)
		{
			this.collection = collection ?? throw new ArgumentNullException(nameof(collection));
		}

		public int Count => collection.Count;
		public IEnumerator<T> GetEnumerator() => collection.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}

namespace Mechanical
{
	// Lives in the root namespace, so it does not clash with the namespaces under Mechanical.Collections.
	public static class ReadOnlyDictionary
	{
		// Only IReadOnlyDictionary: no ICollection<>, so LINQ's Count() enumerates instead of calling Count.
		public abstract class Base<TKey, TValue> : IReadOnlyDictionary<TKey, TValue>
		{
			public abstract int Count { get; }
			public abstract bool TryGetValue(TKey key, out TValue value);
			public abstract IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator();

			IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

			public TValue this[TKey key]
			{
				get
				{
					if (!TryGetValue(key, out var value))
						throw new KeyNotFoundException().Store(nameof(key), key);
					return value;
				}
			}

			public bool ContainsKey(TKey key) => TryGetValue(key, out _);

			public IEnumerable<TKey> Keys => this.Select(p => p.Key);
			public IEnumerable<TValue> Values => this.Select(p => p.Value);
		}

		// A live read-only view of a dictionary.
		public class Wrapper<TKey, TValue> : Base<TKey, TValue>
		{
			private readonly IDictionary<TKey, TValue> dictionary;

			public Wrapper(IDictionary<TKey, TValue> dictionary)
			{
				this.dictionary = dictionary ?? throw new ArgumentNullException(nameof(dictionary));
			}

			public override int Count => dictionary.Count;
			public override bool TryGetValue(TKey key, out TValue value) => dictionary.TryGetValue(key, out value);
			public override IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => dictionary.GetEnumerator();
		}
	}
}
