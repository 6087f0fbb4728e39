// Stand-in for the Mechanical library: Mechanical.MagicBag (a small service container with a parent).
using System;
using System.Collections.Generic;
using Mechanical.Conditions;

namespace Mechanical.MagicBag
{
	public interface IMagicBag
	{
		// The instance mapped to T, here or in a parent; false when none is mapped.
		bool TryPull<T>(out T value);
	}

	// Creates the instances of one type.
	public sealed class Mapping
	{
		internal Mapping(Type type, Func<object> create)
		{
			Type = type;
			Create = create;
		}

		internal Type Type { get; }
		internal Func<object> Create { get; }
	}

	public static class Map<T>
	{
		public static Mapper<T> To(Func<T> factory)
		{
			Ensure.That(factory).NotNull();
			return new Mapper<T>(factory);
		}
	}

	public sealed class Mapper<T>
	{
		private readonly Func<T> factory;

		internal Mapper(Func<T> factory)
		{
			this.factory = factory;
		}

		// One instance, created on first use.
		public Mapping AsSingleton()
		{
			var lazy = new Lazy<T>(factory, isThreadSafe: true);
			return new Mapping(typeof(T), () => lazy.Value);
		}
	}

	public static class MagicBag
	{
		// A bag with its own mappings that falls back to its parent (which may be null).
		public class Inherit : IMagicBag
		{
			private readonly IMagicBag parent;
			private readonly Dictionary<Type, Mapping> mappings = new Dictionary<Type, Mapping>();

			public Inherit(IMagicBag parent, params Mapping[] mappings)
			{
				Ensure.That(mappings).NotNullOrSparse();
				this.parent = parent;
				foreach (var mapping in mappings)
					this.mappings[mapping.Type] = mapping;
			}

			public bool TryPull<T>(out T value)
			{
				if (mappings.TryGetValue(typeof(T), out var mapping))
				{
					value = (T)mapping.Create();
					return true;
				}
				if (parent != null)
					return parent.TryPull(out value);
				value = default(T);
				return false;
			}
		}
	}
}
