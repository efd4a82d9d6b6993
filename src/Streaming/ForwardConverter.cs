using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace MeldeRix.Streaming
{
  /// <summary>
  /// Converts model objects between versions along the chain that NewVersionOfAttribute builds,
  /// where each newer type names the type it replaces.
  /// </summary>
  public static class ForwardConverter
  {
    /// <summary>
    /// Mapping from conversion source to conversion target type
    /// </summary>
    public static IReadOnlyDictionary<System.Type, System.Type> SourceTargetMapping { get; }

    /// <summary>
    /// Mapping from conversion target to conversion source type
    /// </summary>
    public static IReadOnlyDictionary<System.Type, System.Type> TargetSourceMapping { get; }

    static ForwardConverter()
    {
      // Only types in this assembly are scanned, so successors declared elsewhere never appear in
      // either mapping.
      SourceTargetMapping = GetConvertingConstructors(typeof(ForwardConverter).Assembly.GetTypes());
      // The values are unique because each replaced type has at most one successor, so inverting
      // the mapping cannot hit duplicate keys.
      TargetSourceMapping = SourceTargetMapping.ToDictionary(kvp => kvp.Value, kvp => kvp.Key);
    }

    /// <summary>
    /// Returns mapping of classes and the class they are replacing. Based on using the NewVersionOfAttribute
    /// on a class.
    /// </summary>
    /// <param name="types">The array of types to examine</param>
    public static Dictionary<System.Type, System.Type> GetConvertingConstructors(IEnumerable<System.Type> types)
    {
      var mapping = new Dictionary<System.Type, System.Type>();

      foreach (var type in types)
      {
        var newClassAttribute = type.GetCustomAttribute<NewVersionOfAttribute>();
        if (newClassAttribute != null)
        {
          // One replaced type with two successors would fork the chain, so startup fails here
          // instead.
          if (mapping.TryGetValue(newClassAttribute.ReplacedType, out var alreadyRegisteredMapping))
          {
            throw new Exception($"\"{alreadyRegisteredMapping}\" and \"{type}\" both reference \"{newClassAttribute.ReplacedType}\" as a preceeding version. " +
                                $"Their NewVersionOfAttribute must be adjusted to put them into a sequence.");
          }

          mapping.Add(newClassAttribute.ReplacedType, type);
        }
      }

      return mapping;
    }

    /// <summary>
    /// Given a class, follow the chain of classes it replaces back towards the given version
    /// and return the earliest one whose version is not lower than that version.
    /// </summary>
    /// <param name="type">The class type to search</param>
    /// <param name="maxVersion">Version down to which replaced types are followed</param>
    /// <returns>The matching version of that class</returns>
    public static System.Type GetLastAvailableVersionOf(System.Type type, Version maxVersion)
    {
      // By using the version number, we can stop unnecessary iterations as soon as we reach the
      // given tolerance level.
      var typeVersion = GetTypeVersionId(type);

      while (typeVersion > maxVersion.ID)
      {
        // A type with no predecessor is returned as is, even when it is newer than maxVersion.
        if (!TargetSourceMapping.TryGetValue(type, out var replacingType))
        {
          break;
        }
        typeVersion = GetTypeVersionId(replacingType);
        // A predecessor older than maxVersion is not taken, and its lower version also ends the
        // loop.
        if (typeVersion >= maxVersion.ID)
        {
          type = replacingType;
        }
      }

      return type;
    }

    /// <summary>
    /// Given a uniquely defined class type that is marked with the [NewVersionOf] attribute,
    /// return the version of that type by scanning its namespace. For instance, given
    /// MeldeRix.Streaming.Model.History.V23.CNCData, it would return 23. For non-historical
    /// types, it will return Version.Current.
    /// </summary>
    /// <param name="type"></param>
    /// <returns></returns>
    public static int GetTypeVersionId(System.Type type)
    {
      // Retrieve the version id
      var m = new Regex(@"\.V([0-9]*)\.").Match(type.FullName);
      if (!m.Success)
      {
        // Type has no version # in type full name. So it is defined in the latest version. 
        return Version.Current.ID;
      }

      var versionString = m.Groups[1];
      return int.Parse(versionString.Value);
    }

        /// <summary> 
    /// Convert a single object of type U (it's class was lookup using the U.GetType()) by 
    /// generating a new instance of this lookup type to do T's conversion. The lookup
    /// type would be the class that has U as an argument of it's NewVersionOfAttribute.
    /// </summary>
    /// <typeparam name="T">The updated class type of type U.</typeparam>
    /// <typeparam name="U">The previous version of T.</typeparam>
    /// <param name="toConvert">The object of type U to convert into a new object of type T.</param>
    /// <returns>The object of type T resulting from instantiating this new class and passing
    /// toConvert to its constructor.</returns>
    public static T Convert<T, U>(U toConvert) where T : IConvertibleFrom<U>
    {
      // A null input yields default(T) without any mapping lookup.
      if (toConvert == null)
      {
        return default(T);
      }

      // The lookup uses the runtime type, not U, so a subclass of U needs its own registered
      // successor.
      var fromType = toConvert.GetType();
      if (!SourceTargetMapping.TryGetValue(fromType, out var toType))
      {
        throw new Exception("Can't convert " + fromType.FullName + "! No type found that uses " +
                            typeof(NewVersionOfAttribute).FullName + " to reference it.");
      }

      var toInstance = default(T);

      // Reference types are created through the mapped type's public parameterless constructor,
      // which must exist and be castable to T. Value types start from default(T).
      if (!typeof(T).IsValueType)
      {
        toInstance = (T)toType.GetConstructor(System.Type.EmptyTypes).Invoke(null);
      }

      toInstance.ConvertFrom(toConvert);
      return toInstance;
    }

    /// <summary>
    /// Convert a collection of U into a collection of its replacing type, T.
    /// </summary>
    /// <typeparam name="T">The new converted type.</typeparam>
    /// <typeparam name="U">The old type, previous version of T.</typeparam>
    /// <param name="toConvert">Source data of old type U</param>
    /// <returns>Collection of new type U constructed from source collection of U</returns>
    public static IEnumerable<T> Convert<T, U>(IEnumerable<U> toConvert) where T : IConvertibleFrom<U>
    {
      // Conversion is deferred until the result is enumerated. A null collection returns null.
      return toConvert?.Select(x => Convert<T, U>(x));
    }

    /// <summary>
    /// Convert a list of U into a list of its replacing type, T.
    /// </summary>
    /// <typeparam name="T">The new converted type.</typeparam>
    /// <typeparam name="U">The old type, previous version of T.</typeparam>
    /// <param name="toConvert">Source data of old type U</param>
    /// <returns>List of new type U constructed from source collection of U</returns>
    public static List<T> Convert<T, U>(List<U> toConvert) where T : IConvertibleFrom<U>
    {
      // A null list gives null. Otherwise a new, fully converted list is returned.
      var listT = Convert<T, U>((IEnumerable<U>)toConvert);
      return listT?.ToList();
    }
  }
}
