using System;
using System.Reflection;
using HarmonyLib;

namespace WeatherOverhaul;

/// <summary>
/// Access to game members by name, bound once. The binders return null where the member is missing or of
/// another type.
/// </summary>
internal static class GameFields
{
	/// <summary>The instance field as an accessor of the given type, or null where it is absent or of another type.</summary>
	public static AccessTools.FieldRef<TObject, T> Ref<TObject, T>(string field) where TObject : class
	{
		try
		{
			var f = AccessTools.Field(typeof(TObject), field);
			// Static fields are refused: the accessor reads one instance.
			if (f == null || f.IsStatic)
				return null;
			// An enum field binds through its underlying type
			var accessor = f.FieldType.IsEnum ? Enum.GetUnderlyingType(f.FieldType) : f.FieldType;
			// T must match exactly: a byte-backed enum binds only as byte, so asking for int gives
			// null.
			return accessor == typeof(T) ? AccessTools.FieldRefAccess<TObject, T>(f) : null;
		}
		catch (Exception) { return null; }
	}

	/// <summary>The value of a member of an enum field's type, by name, as an int, or null where either is missing.</summary>
	public static int? EnumValue<TObject>(string field, string member)
	{
		try
		{
			var f = AccessTools.Field(typeof(TObject), field);
			// Checked first: Enum.Parse would also take a numeric string and throw on an unknown
			// name.
			if (f == null || !f.FieldType.IsEnum || !Enum.IsDefined(f.FieldType, member))
				return null;
			// A value beyond int's range makes Convert throw, which yields null.
			return Convert.ToInt32(Enum.Parse(f.FieldType, member));
		}
		catch (Exception) { return null; }
	}
}
