// Stand-in for Android's layout inflation: reads the app's layout XML (embedded as Resources/layout/<name>.xml) into view objects.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.Content;
using Android.Text;
using Android.Widget;
using AndroidHost;

namespace Android.Views {

	internal static class LayoutInflater {

		private static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";
		private static readonly Dictionary<int, string> idNames = new Dictionary<int, string>();
		private static readonly Dictionary<string, int> syntheticIds = new Dictionary<string, int>();
		private static Type resourceType;

		internal static void Reset(Assembly app) {
			lock( idNames ) {
				idNames.Clear();
				syntheticIds.Clear();
				resourceType = app?.GetTypes().FirstOrDefault(t => t.Name == "Resource" && t.GetNestedType("Layout") != null && t.GetNestedType("Id") != null);
				foreach( var field in ResourceFields("Id") )
					idNames[(int)field.GetValue(null)] = field.Name;
				idNames[Android.Resource.Id.List] = "android:list";
			}
		}

		private static IEnumerable<FieldInfo> ResourceFields(string kind) {
			var nested = resourceType?.GetNestedType(kind);
			return nested == null ? Enumerable.Empty<FieldInfo>() : nested.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.FieldType == typeof(int));
		}

		internal static string IdName(int id) {
			lock( idNames )
				return idNames.TryGetValue(id, out var name) ? name : null;
		}

		internal static int IdOf(string name) {
			lock( idNames ) {
				foreach( var pair in idNames ) {
					if( pair.Value == name )
						return pair.Key;
				}
				if( !syntheticIds.TryGetValue(name, out var id) ) {
					id = 0x7f7f0000 + syntheticIds.Count;
					syntheticIds[name] = id;
					idNames[id] = name;
				}
				return id;
			}
		}

		internal static View Inflate(Context context, int layoutId) {
			var field = ResourceFields("Layout").FirstOrDefault(f => (int)f.GetValue(null) == layoutId);
			// An id that names no app layout throws InvalidOperationException here, where Android
			// throws Resources.NotFoundException.
			if( field == null )
				throw new InvalidOperationException($"Resource ID #0x{layoutId:x} is no layout of the app.");
			var resourceName = "Resources/layout/" + field.Name.ToLowerInvariant() + ".xml";
			using( var stream = Device.App.GetManifestResourceStream(resourceName) ) {
				if( stream == null )
					throw new InvalidOperationException($"The app holds no {resourceName}.");
				return Create(context, XDocument.Load(stream).Root, null);
			}
		}

		private static View Create(Context context, XElement element, ViewGroup parent) {
			var view = NewView(context, element.Name.LocalName, element.HasElements);
			var id = Attr(element, "id");
			if( id != null )
				view.Id = ParseId(id);
			// Even the root element gets layout parameters here, while Android leaves them unset
			// when it inflates a layout without a parent.
			view.LayoutParameters = NewLayoutParams(element, parent);
			var visibility = Attr(element, "visibility");
			if( visibility != null )
				view.Visibility = visibility == "gone" ? ViewStates.Gone : visibility == "invisible" ? ViewStates.Invisible : ViewStates.Visible;
			if( Attr(element, "enabled") == "false" )
				view.Enabled = false;
			if( view is TextView textView ) {
				var inputType = Attr(element, "inputType");
				if( inputType != null )
					textView.InputType = ParseInputType(inputType);
				if( Attr(element, "hint") is string hint )
					textView.Hint = hint;
				if( Attr(element, "text") is string text )
					textView.Text = text;
			}
			if( view is LinearLayout linear && Attr(element, "orientation") is string orientation )
				linear.Orientation = orientation == "vertical" ? Orientation.Vertical : Orientation.Horizontal;
			if( view is ViewGroup group ) {
				foreach( var child in element.Elements() )
					group.AddView(Create(context, child, group));
			}
			return view;
		}

		private static string Attr(XElement element, string name) => (string)element.Attribute(AndroidNs + name);

		private static int ParseId(string value) {
			if( value.StartsWith("@android:id/", StringComparison.Ordinal) )
				return value == "@android:id/list" ? Android.Resource.Id.List : IdOf("android:" + value.Substring(12));
			return IdOf(value.Substring(value.IndexOf('/') + 1));
		}

		// framework widgets by tag name, app views by their (namespace-qualified) class name; anything else is a plain View or FrameLayout
		private static View NewView(Context context, string tag, bool hasChildren) {
			Type type = null;
			if( tag.Contains('.') ) {
				var name = tag.Substring(tag.LastIndexOf('.') + 1);
				type = Device.App?.GetTypes().FirstOrDefault(t => t.Name == name && string.Equals(t.FullName, tag, StringComparison.OrdinalIgnoreCase))
					?? Device.App?.GetTypes().FirstOrDefault(t => t.Name == name && typeof(View).IsAssignableFrom(t));
			} else {
				type = typeof(View).Assembly.GetType("Android.Widget." + tag) ?? typeof(View).Assembly.GetType("Android.Views." + tag);
			}
			var ctor = type != null && typeof(View).IsAssignableFrom(type) && !type.IsAbstract ? type.GetConstructor(new[] { typeof(Context) }) : null;
			// An unknown tag becomes a plain View here, or a FrameLayout when it has children,
			// where Android's inflater throws InflateException.
			if( ctor == null )
				return hasChildren ? new FrameLayout(context) : new View(context);
			try {
				return (View)ctor.Invoke(new object[] { context });
			} catch( TargetInvocationException e ) {
				System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
				throw;
			}
		}

		private static ViewGroup.LayoutParams NewLayoutParams(XElement element, ViewGroup parent) {
			int width = ParseSize(Attr(element, "layout_width")), height = ParseSize(Attr(element, "layout_height"));
			ViewGroup.MarginLayoutParams lp;
			if( parent is TableRow )
				lp = new TableRow.LayoutParams(width, height);
			else if( parent is TableLayout )
				lp = new TableLayout.LayoutParams(width, height);
			else if( parent is LinearLayout )
				lp = new LinearLayout.LayoutParams(width, height);
			else
				lp = new ViewGroup.MarginLayoutParams(width, height);
			var all = Attr(element, "layout_margin") is string margin ? ParseSize(margin) : 0;
			lp.SetMargins(Margin(element, all, "layout_marginLeft", "layout_marginStart"), Margin(element, all, "layout_marginTop"),
				Margin(element, all, "layout_marginRight", "layout_marginEnd"), Margin(element, all, "layout_marginBottom"));
			if( lp is LinearLayout.LayoutParams linear && float.TryParse(Attr(element, "layout_weight"), NumberStyles.Float, CultureInfo.InvariantCulture, out var weight) )
				linear.Weight = weight;
			return lp;
		}

		private static int Margin(XElement element, int fallback, params string[] names) {
			foreach( var name in names ) {
				if( Attr(element, name) is string value )
					return ParseSize(value);
			}
			return fallback;
		}

		// match_parent, wrap_content or a dimension (dp, sp, px); a missing or unreadable one counts as wrap_content
		private static int ParseSize(string value) {
			// A missing layout_width or layout_height gives wrap_content here, while Android stops
			// the inflation and asks for the attribute to be supplied.
			if( value == null )
				return ViewGroup.LayoutParams.WrapContent;
			if( value == "match_parent" || value == "fill_parent" )
				return ViewGroup.LayoutParams.MatchParent;
			var metrics = Content.Res.Resources.Instance.DisplayMetrics;
			foreach( var (unit, factor) in new[] { ("dip", metrics.Density), ("dp", metrics.Density), ("sp", metrics.ScaledDensity), ("px", 1f) } ) {
				if( value.EndsWith(unit, StringComparison.Ordinal) && float.TryParse(value.Substring(0, value.Length - unit.Length), NumberStyles.Float, CultureInfo.InvariantCulture, out var number) )
					return (int)Math.Round(number * factor);
			}
			// Other units, such as pt, in or mm, also end here as wrap_content, though Android
			// reads them: "12pt" gives -2, while "16dp" above gives 42 at density 2.625.
			return ViewGroup.LayoutParams.WrapContent;
		}

		private static InputTypes ParseInputType(string value) {
			var result = InputTypes.Null;
			foreach( var part in value.Split('|') ) {
				// Names not listed, such as textCapSentences or datetime, add no bits here, though
				// Android accepts them.
				switch( part.Trim() ) {
				case "text": result |= InputTypes.ClassText; break;
				case "textEmailAddress": result |= InputTypes.ClassText | InputTypes.TextVariationEmailAddress; break;
				case "textPassword": result |= InputTypes.ClassText | InputTypes.TextVariationPassword; break;
				case "textMultiLine": result |= InputTypes.ClassText | InputTypes.TextFlagMultiLine; break;
				case "textNoSuggestions": result |= InputTypes.ClassText | InputTypes.TextFlagNoSuggestions; break;
				case "textFilter": result |= InputTypes.ClassText | InputTypes.TextVariationFilter; break;
				case "number": result |= InputTypes.ClassNumber; break;
				case "numberDecimal": result |= InputTypes.ClassNumber | InputTypes.NumberFlagDecimal; break;
				case "numberSigned": result |= InputTypes.ClassNumber | InputTypes.NumberFlagSigned; break;
				case "phone": result |= InputTypes.ClassPhone; break;
				}
			}
			return result;
		}
	}
}
