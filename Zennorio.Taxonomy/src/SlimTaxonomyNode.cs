/*
 * Represents one node of an in-memory taxonomy tree that stores translations and constants as
 * plain arrays indexed by position rather than by name. The internal Mutable fields are the same
 * storage that the public read-only wrappers expose. Code in this assembly can therefore add
 * children or fill values after construction, and readers see the change. LatinPath,
 * NumSubtreeNodes and Depth are recomputed on each access by walking parent or child links.
 */
using System;
using Mechanical.Collections;
using ReadOnlyList = Mechanical.Collections.ReadOnlyList;
using System.Collections.Generic;
using System.Text;
using Mechanical.Conditions;
using Mechanical.Core;

namespace Zennorio.Taxonomy
{
	public sealed class SlimTaxonomyNode
	{
		private readonly Int32 id;

		public Int32 ID { get { return id; } }

		private readonly SlimTaxonomyNode parent;

		public SlimTaxonomyNode Parent { get { return parent; } }

		internal readonly List<SlimTaxonomyNode> MutableChildren;

		private readonly ReadOnlyList.Base<SlimTaxonomyNode> readOnlyChildren;

		public ReadOnlyList.Base<SlimTaxonomyNode> Children { get { return readOnlyChildren; } }

		private readonly String latin;

		public String Latin { get { return latin; } }

		internal readonly String[] MutableTranslations;

		private readonly ReadOnlyList.Base<String> translations;

		public ReadOnlyList.Base<String> Translations { get { return translations; } }

		internal readonly Double[] MutableConstants;

		private readonly ReadOnlyList.Base<Double> readOnlyConstants;

		public ReadOnlyList.Base<Double> Constants { get { return readOnlyConstants; } }

		internal SlimTaxonomyNode(Int32 id, SlimTaxonomyNode parent, String latin, String[] translations, Double[] constants)
		{
			this.id = id;
			this.parent = parent;
			this.MutableChildren = new List<SlimTaxonomyNode>();
			this.readOnlyChildren = new ReadOnlyList.Wrapper<SlimTaxonomyNode>(MutableChildren);
			this.latin = latin;
			this.MutableTranslations = translations;
			this.translations = new ReadOnlyList.Wrapper<String>(translations);
			this.MutableConstants = constants;
			this.readOnlyConstants = new ReadOnlyList.Wrapper<Double>(constants);
		}

		public String LatinPath
		{
			get
			{
				StringBuilder path = new StringBuilder();

				SlimTaxonomyNode node = this;

				while (node.NotNullReference())
				{
					// The separator goes in only once a name is present, so a root Plantae with a
					// child Quercus gives "Plantae/Quercus" with no leading slash.
					if (path.Length != 0)
					{
						path.Insert(0, '/');
					}

					path.Insert(0, node.Latin);

					node = node.Parent;
				}

				return path.ToString();
			}
		}

		public Int32 NumSubtreeNodes
		{
			get
			{
				// Starts at 1 for this node, so a leaf returns 1.
				var n = 1;

				for (var i = 0; i < MutableChildren.Count; ++i)
				{
					n += MutableChildren[i].NumSubtreeNodes;
				}

				return n;
			}
		}

		/// <summary>
		/// Counts parent links up to the root, so a root is 0 and its children are 1.
		/// </summary>
		public Int32 Depth
		{
			get
			{
				if (Parent.NullReference())
				{
					return 0;
				}

				return Parent.Depth + 1;
			}
		}

		/// <summary>
		/// Only a null entry falls back to Latin; an empty string is returned as it is.
		/// </summary>
		public String GetTranslation(Int32 cultureIndex)
		{
			Ensure.That(cultureIndex).IsIndex(Translations);

			if (Translations[cultureIndex].NotNullReference())
			{
				return Translations[cultureIndex];
			}

			return Latin;
		}
	}
}
