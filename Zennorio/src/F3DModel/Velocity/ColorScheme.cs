/*
 * Maps a scalar to a color by linear interpolation along a gradient of color stops, and carries
 * named marks on the same scale. Stops and labels are each kept sorted by relative position as
 * they are added, which Evaluate and the Lowest/Highest accessors rely on. The mutable lists are
 * exposed only through read-only wrappers. The static constructor builds a shared Detailed scheme
 * once, with stops from -1 to 3 and labels at -0.5, 0 and 1.
 */
using System.Collections.Generic;

using Mechanical.Collections;
using ReadOnlyList = Mechanical.Collections.ReadOnlyList;
using Mechanical.Conditions;

namespace Zennorio.F3DModel.Velocity
{
    internal class ColorScheme
    {
        internal static readonly ColorScheme Detailed;

        static ColorScheme()
        {
            Detailed = new ColorScheme("Detailed");

            Detailed.AddPoint(FloatColor.FromString("afeeeeFF"), -1.0);
            Detailed.AddPoint(FloatColor.FromString("1e90ffFF"), -0.5);

            Detailed.AddPoint(FloatColor.FromString("FF0000FF"), 0.0);
            Detailed.AddPoint(FloatColor.FromString("FFFF00FF"), 0.5);
            Detailed.AddPoint(FloatColor.FromString("00FF00FF"), 1.0);

            Detailed.AddPoint(FloatColor.FromString("008000FF"), 2.0);
            Detailed.AddPoint(FloatColor.FromString("004000FF"), 3.0);

            Detailed.AddLabel("Hollow", -0.5);
            Detailed.AddLabel("Decayed", 0);
            Detailed.AddLabel("Intact", 1);
        }

        public ColorScheme()
        {
			this.points = new List<GradientPoint>();
            this.Points = new ReadOnlyList.Wrapper<GradientPoint>(this.points);

            this.labels = new List<Label>();
            this.Labels = new ReadOnlyList.Wrapper<Label>(labels);
        }

        public ColorScheme(string name) : this()
        {
            this.Name = name;
        }

        public string Name { get; set; }

        public override string ToString() => this.Name;

        internal ReadOnlyList.Base<GradientPoint> Points { get; private set; }

        /// <summary>
        /// Inserts the new stop before the first stop whose position is not below relative_pos,
        /// which keeps the list ascending. A duplicate position goes before the existing stop.
        /// Returns this so that calls can be chained.
        /// </summary>
        public ColorScheme AddPoint(FloatColor color, double relative_pos)
        {
            int i = 0;
            while (i < points.Count && points[i].RelativePosition < relative_pos) i++;
            points.Insert(i, new GradientPoint(color, relative_pos));
            return this;
        }

        /// <summary>
        /// LowestPoint and the three properties after it read the ends of the sorted list. Each
        /// throws ArgumentOutOfRangeException while no stop has been added.
        /// </summary>
        public GradientPoint LowestPoint
        {
            get { return points[0]; }
        }

        public GradientPoint HighestPoint
        {
            get { return points[points.Count - 1]; }
        }

        public double LowestPosition
        {
            get { return points[0].RelativePosition; }
        }

        public double HighestPosition
        {
            get { return points[points.Count - 1].RelativePosition; }
        }

        /// <summary>
        /// A value at or beyond either end returns that end's color unchanged. Otherwise the loop
        /// stops at the first stop at or above value, and t is the fraction of the way from the
        /// previous stop. In Detailed, 0.25 lies between stops 0 and 0.5, which gives t = 0.5 and
        /// the channel-wise average of those two colors. An empty scheme throws on points[0].
        /// </summary>
        internal FloatColor Evaluate(double value)
        {
            if (value <= points[0].RelativePosition) {
                return points[0].Color;
            } else if (value >= points[points.Count - 1].RelativePosition) {
                return points[points.Count - 1].Color;
            } else {
                var i = 1;
                while (value > points[i].RelativePosition && i < points.Count - 1) i++;
                var t = (float)((value - points[i-1].RelativePosition) / (points[i].RelativePosition - points[i-1].RelativePosition));
                var a = points[i-1].Color;
                var b = points[i].Color;
                return FloatColor.FromRGBA(
                    (1-t) * a.R + t * b.R,
                    (1-t) * a.G + t * b.G,
                    (1-t) * a.B + t * b.B,
                    (1-t) * a.A + t * b.A
                );
            }
        }

        internal class GradientPoint
        {
            public FloatColor Color { get; private set; }
            public double RelativePosition { get; private set; }

            internal GradientPoint(FloatColor color, double rel_pos)
            {
                this.Color = color;
                this.RelativePosition = rel_pos;
            }
		};
        private List<GradientPoint> points;

        internal ReadOnlyList.Base<Label> Labels { get; private set; }

        /// <summary>
        /// Uses the same sorted insertion as AddPoint, and the Label constructor rejects a null or
        /// whitespace name.
        /// </summary>
        public ColorScheme AddLabel(string name, double relative_position)
        {
            int i = 0;
            while (i < labels.Count && labels[i].RelativePosition < relative_position) i++;
            labels.Insert(i, new Label(name, relative_position));
            return this;
        }

        internal class Label
        {
            public string Name { get; private set; }
            public double RelativePosition { get; private set; }

            internal Label(string name, double rel_pos)
            {
                Ensure.That(name).NotNullOrWhiteSpace();
                this.Name = name;
                this.RelativePosition = rel_pos;
            }
        };
        private List<Label> labels;
    }
}
