/*
 * Writes each translation into a writable string property of an object through reflection. The
 * object is held by a weak reference, so this target does not keep it alive. The constructor
 * resolves and checks the property once, and OnTranslationChanged then only sets its value.
 */
using System;
using System.Reflection;
using Mechanical.Conditions;
using Mechanical.Core;

namespace Zennorio.Translation
{
	public class PropertyTarget : ITranslationTarget
	{
		public PropertyTarget(object obj, string property, string catalog, string key)
		{
			if (obj.NullReference() || property.NullOrEmpty())
				throw new ArgumentException().Store("obj", obj).Store("property", property);
			if (!Translator.IsValidCatalogName(catalog))
				throw new ArgumentException("Invalid catalog name!").Store("catalog", catalog);
			if (!Translator.IsValidKey(key))
				throw new ArgumentException("Invalid translation key!").Store("key", key);

			var type = obj.GetType();
			// Requesting the return type string means a property of any other type is reported as
			// not found.
			propertyInfo = type.GetProperty(property, typeof(string));
			if (propertyInfo.NullReference())
				throw new MissingMemberException("Property not found, or not a string!").Store("type", type).Store("property", property);
			if (!propertyInfo.CanWrite)
				throw new MissingMemberException("Property not writable!").Store("type", type).Store("property", property);

			weakRef = new WeakReference(obj);
			Catalog = catalog;
			Key = key;
		}

		public string Catalog { get; }

		public string Key { get; }

		public void OnTranslationChanged(TranslationResult result, string translation)
		{
			// Unlike NotifierTarget, the text is written for every result, including the None
			// placeholder. Once the object has been collected, the call does nothing.
			var value = weakRef.Target;
			if (value.NotNullReference())
				propertyInfo.SetValue(value, translation, null);
		}

		private readonly WeakReference weakRef;
		private readonly PropertyInfo propertyInfo;
	}
}
