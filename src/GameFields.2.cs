using HarmonyLib;
using System;
using System.Reflection;

namespace WeatherOverhaul
{
    // Game reflection used where no stable public API exists.
    internal static class GameFields
    {
        // `null` when the field is missing, static, or of another type than T; an enum
        // field compares by its underlying type. Reflection failures also give `null`.
        public static AccessTools.FieldRef<TObject, T> Ref<TObject, T>(string field) where TObject : class
        {
            try
            {   
                // AccessTools.Field searches the type's declared and inherited fields; a missing
                // name gives null here rather than throwing.
                var expectedFieldType = AccessTools.Field(typeof(TObject), field);
                if (expectedFieldType == null || expectedFieldType.IsStatic)
                    return null;
                // An enum-typed field is accepted under its underlying integer type, so an
                // int-backed enum field binds as T = int.
                var resolvedFieldType = !expectedFieldType.FieldType.IsEnum ? expectedFieldType.FieldType
                    // Backing type of the enum field, not the enum itself.
                    : Enum.GetUnderlyingType(expectedFieldType.FieldType);
                // A type mismatch gives null rather than a ref that would read the field as the
                // wrong type.
                return resolvedFieldType == typeof(T) ? AccessTools.FieldRefAccess<TObject, T>(expectedFieldType) : null;
            }
            catch (Exception)
            {
                return null; // an inaccessible target type or field
            }
        }
        // Value of a named member of an enum field's type, `null` when the field, its enum
        // type, or the member is missing.
        public static int? EnumValue<TObject>(string field, string member)
        {
            try
            {
                var info = AccessTools.Field(typeof(TObject), field);
                // IsDefined is checked first so an unknown member gives null instead of Enum.Parse
                // throwing; the name match is case-sensitive.
                return info != null && info.FieldType.IsEnum && Enum.IsDefined(info.FieldType, member)
                    ? Convert.ToInt32(Enum.Parse(info.FieldType, member))
                    : (int?)null;
            }
            catch (Exception)
            {
                return null; // an undecodable enum type
            }
        }
    }
}
