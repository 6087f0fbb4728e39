/*
 * Defines the five fixed terrain categories, each pairing a category index with a roughness length
 * Z0 and a minimum height Zmin; the private constructor keeps these the only instances, so they
 * can be compared by reference.
 */
using System;
using Mechanical.Conditions;

namespace Zennorio.F3DModel.Evaluation.EN1991
{
	//see https://fires3d.com/content/general-action-wind-actions-%E2%80%93-en-en1991-1-4dk-macr80-2007
	public class TerrainCategory
	{
		public static readonly TerrainCategory Seashore = new TerrainCategory(0, 0.003, 1);
		public static readonly TerrainCategory Lakeside = new TerrainCategory( 1, 0.01, 1);
		public static readonly TerrainCategory Agriculture = new TerrainCategory(2, 0.05, 2);
		public static readonly TerrainCategory Village= new TerrainCategory(3, 0.3, 5);
		public static readonly TerrainCategory City = new TerrainCategory(4, 1.0, 10);

		private TerrainCategory(int category, double z0, double z_min)
		{
			Category = category;
			Z0 = z0;
			Zmin = z_min;
		}

		public int Category { get; private set; }
		public double Z0 { get; private set; }
		public double Zmin { get; private set; }

		public static TerrainCategory[] GetAll()
		{
			// Order matters: each instance sits at the index equal to its Category, so
			// FromCategory(3) yields Village; a new array is built on every call.
			return new[]{Seashore,Lakeside,Agriculture,Village,City};
		}
		
		public static TerrainCategory FromCategory(int id)
		{
			TerrainCategory[] allCategories = GetAll();

			// Valid ids are 0 to 4; anything else throws.
			if (id < 0 || id >= allCategories.Length)
			{
				throw new ArgumentOutOfRangeException().Store(nameof(id), id);
			}

			return allCategories[id];
		}
	}
}
