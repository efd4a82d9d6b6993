/*
 * Records method calls in a log stream and replays them with the BinaryFormatter.
 * WriteMethodSignature writes the method name, the parameter count and each parameter's assembly
 * qualified type name. WriteParameters then writes, for each argument, a presence flag followed by
 * that argument's formatter bytes, all through the base class's Append. ReadParameters walks the
 * same layout with Read and must follow the method's parameter order exactly. Deserializing goes
 * through BackwardsBinder, which rewrites legacy type names and refuses types outside an allow
 * list. GetParameterType resolves the type names in a signature through the same name mapping.
 */
using MeldeRix.Streaming.Model;
using System;
using System.Text;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Util;
using MeldeRix.Streaming.Model.History.V23;
using VerifyMoveData = MeldeRix.Streaming.Model.History.V23.VerifyMoveData;
using MeldeRix.Streaming.Model.History.V17;
using AxisValue = MeldeRix.Streaming.Model.History.V16.AxisValue;
using IOFMoveAttributes = MeldeRix.Streaming.Model.History.V16.IOFMoveAttributes;
using MachType = MeldeRix.Streaming.Model.History.V17.MachType;
using CutterCompensationDir = MeldeRix.Streaming.Model.History.V17.CutterCompensationDir;
using WelrivikOperationInfo = MeldeRix.Streaming.Model.History.V17.WelrivikOperationInfo;
using WelrivikCutterCompensationType = MeldeRix.Streaming.Model.History.V17.WelrivikCutterCompensationType;
using WelrivikMoveInfo = MeldeRix.Streaming.Model.History.V17.WelrivikMoveInfo;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BinaryFormatter = System.Runtime.Serialization.Formatters.Binary.BinaryFormatter;

namespace MeldeRix.Streaming
{
  public class BinarySerializeStrategy : SerializeStrategyBase
  {
    
    #region Serialization

    // Formatter used for writing the serialized parameters, and one for reading
    // them that maps legacy type names to the current types.

    private readonly BinaryFormatter writingFormatter = new BinaryFormatter();

    /// <summary>
    /// Every type name met while reading passes through BackwardsBinder, so both the legacy
    /// renaming and the type filter apply to each object and nested object. The writing formatter
    /// has no binder and records current type names.
    /// </summary>
    private readonly BinaryFormatter readingFormatter = new BinaryFormatter
    {
      Binder = new BackwardsBinder()
    };

    /// <summary>
    /// Binder that maps the type names of objects serialized by earlier versions
    /// to the current model types. Names without a mapping are resolved as
    /// ordinary assembly qualified type names.
    /// </summary>
    public class BackwardsBinder : SerializationBinder
    {
      /// <summary>
      /// Keys are full type names without an assembly part, and values are the current types. The
      /// generic key maps to the open definition Model.Serializable&lt;&gt;, so its FullName ends
      /// in `1 and the type arguments that follow it in the name are rewritten separately.
      /// </summary>
      private static readonly Dictionary<string, System.Type> backwardsMapping = new Dictionary<string, System.Type>
      {
        {
          "MeldeRix.Util.Serializable`1",
          typeof (Model.Serializable<>)
        },
        {
          "MeldeRix.ArcData",
          typeof (Model.ArcData)
        },
        {
          "MeldeRix.ArmOrTurretAxisGroup",
          typeof (Model.ArmOrTurretAxisGroup)
        },
        {
          "MeldeRix.ArmOrTurretStockPair",
          typeof (Model.ArmOrTurretStockPair)
        },
        {
          "MeldeRix.AxisValue",
          typeof (AxisValue)
        },
        {
          "MeldeRix.ClampCommand",
          typeof (Model.History.V16.ClampCommand)
        },
        {
          "MeldeRix.CNCData",
          typeof (MeldeRix.Streaming.Model.History.V23.CNCData)
        },
        {
          "MeldeRix.DisplayColors",
          typeof (Model.DisplayColors)
        },
        {
          "MeldeRix.EpeInfo",
          typeof (Model.EpeInfo)
        },
        {
          "MeldeRix.ExternalSettings",
          typeof (Model.ExternalSettings)
        },
        {
          "MeldeRix.IOFMoveAttributes",
          typeof (IOFMoveAttributes)
        },
        {
          "MeldeRix.LineDisplayAttributes",
          typeof(Model.LineDisplayAttributes)
        },
        {
          "MeldeRix.MachineMoveSegment",
          typeof(Model.History.V16.MachineMoveSegment)
        },
        {
          "MeldeRix.MoveInfo",
          typeof(Model.History.V17.MoveInfo)
        },
        {
          "MeldeRix.MoveTypeAttributes",
          typeof(Model.MoveTypeAttributes)
        },
        {
          "MeldeRix.OperationInfo",
          typeof(Model.History.V17.OperationInfo)
        },
        {
          "MeldeRix.PairAndKindOfIgnorance",
          typeof(Model.PairAndKindOfIgnorance)
        },
        {
          "MeldeRix.PostedMoveInfo",
          typeof(Model.PostedMoveInfo)
        },
        {
          "MeldeRix.ProgressInfo",
          typeof(Model.ProgressInfo)
        },
        {
          "MeldeRix.RotaryData",
          typeof(Model.RotaryData)
        },
        {
          "MeldeRix.RtcpInfo",
          typeof(Model.RtcpInfo)
        },
        {
          "MeldeRix.ShortestPathRotationCommand",
          typeof(Model.ShortestPathRotationCommand)
        },
        {
          "MeldeRix.SpindleAxisGroup",
          typeof(Model.SpindleAxisGroup)
        },
        {
          "MeldeRix.StockTransferCommand",
          typeof(Model.StockTransferCommand)
        },
        {
          "MeldeRix.StreamInfo",
          typeof(Model.StreamInfo)
        },
        {
          "MeldeRix.ThreadCommand",
          typeof(Model.ThreadCommand)
        },
        {
          "MeldeRix.ThreadingData",
          typeof(Model.ThreadingData)
        },
        {
          "MeldeRix.ToolChangeInfo",
          typeof(Model.ToolChangeInfo)
        },
        {
          "MeldeRix.ToolInfo",
          typeof(Model.ToolInfo)
        },
        {
          "MeldeRix.ToolInfoBase",
          typeof(Model.ToolInfoBase)
        },
        {
          "MeldeRix.ToolJobInfo",
          typeof(Model.ToolJobInfo)
        },
        {
          "MeldeRix.UbvsStartupInfo",
          typeof(Model.UbvsStartupInfo)
        },
        {
          "MeldeRix.VerifyMoveData",
          typeof(VerifyMoveData)
        },
        {
          "MeldeRix.WireframeGeometry",
          typeof(Model.WireframeGeometry)
        },
        {
          "MeldeRix.AxisNode",
          typeof(Model.History.V27.AxisNode)
        },
        {
          "MeldeRix.CollisionGroup",
          typeof(Model.History.V27.CollisionGroup)
        },
        {
          "MeldeRix.CollisionPair",
          typeof(Model.History.V27.CollisionPair)
        },
        {
          "MeldeRix.FixtureNode",
          typeof(Model.History.V27.FixtureNode)
        },
        {
          "MeldeRix.GeometryNode",
          typeof(Model.History.V27.GeometryNode)
        },
        {
          "MeldeRix.HeadNode",
          typeof(Model.History.V27.HeadNode)
        },
        {
          "MeldeRix.MachineTree",
          typeof(Model.History.V27.MachineTree)
        },
        {
          "MeldeRix.MagazineNode",
          typeof(Model.History.V27.MagazineNode)
        },
        {
          "MeldeRix.Node",
          typeof(Model.History.V27.Node)
        },
        {
          "MeldeRix.RootNode",
          typeof(Model.History.V27.RootNode)
        },
        {
          "MeldeRix.RotationAxisNode",
          typeof(Model.History.V27.RotationAxisNode)
        },
        {
          "MeldeRix.StockNode",
          typeof(Model.History.V27.StockNode)
        },
        {
          "MeldeRix.TailStockNode",
          typeof(Model.History.V27.TailStockNode)
        },
        {
          "MeldeRix.ToolNode",
          typeof(Model.History.V27.ToolNode)
        },
        {
          "MeldeRix.TransformationNode",
          typeof(Model.History.V27.TransformationNode)
        },
        {
          "MeldeRix.WorkpieceNode",
          typeof(Model.History.V27.WorkpieceNode)
        },
        {
          "MeldeRix.WorkpieceTransformNode",
          typeof(Model.History.V27.WorkpieceTransformNode)
        },
        {
          "MeldeRix.CutterCompensationDir",
          typeof(CutterCompensationDir)
        },
        {
          "MeldeRix.MachType",
          typeof(MachType)
        },
        {
          "MeldeRix.MoveFlags",
          typeof(Model.Enums.MoveFlags)
        },
        {
          "MeldeRix.MoveType",
          typeof(Model.Enums.MoveType)
        },
        {
          "MeldeRix.SpindleMode",
          typeof(Model.Enums.SpindleMode)
        },
        {
          "MeldeRix.UBVSToolType",
          typeof(Model.Enums.UBVSToolType)
        },
        {
          "UBVS.Model.SimStreamData.WelrivikCutterCompensationType",
          typeof(WelrivikCutterCompensationType)
        },
        {
          "UBVS.Model.SimStreamData.WelrivikKeyBindings",
          typeof(Model.WelrivikKeyBindings)
        },
        {
          "UBVS.Model.SimStreamData.WelrivikKeyGesture",
          typeof(Model.WelrivikKeyGesture)
        },
        {
          "UBVS.Model.SimStreamData.WelrivikMouseBindings",
          typeof(Model.WelrivikMouseBindings)
        },
        {
          "UBVS.Model.SimStreamData.WelrivikMoveInfo",
          typeof(WelrivikMoveInfo)
        },
        {
          "UBVS.Model.SimStreamData.WelrivikOperationInfo",
          typeof(WelrivikOperationInfo)
        },
        {
          "UBVS.Model.SimStreamData.WelrivikPathInfo",
          typeof(Model.WelrivikPathInfo)
        },
        {
          "UBVS.Model.SimStreamData.WelrivikProgressInfo",
          typeof(Model.WelrivikProgressInfo)
        },
        {
          "UBVS.Model.SimStreamData.WelrivikStartupInfo",
          typeof(Model.WelrivikStartupInfo)
        },
        {
          "UBVS.Model.SimStreamData.WelrivikToolInfo",
          typeof(Model.WelrivikToolInfo)
        },
        {
          "UBVS.Model.SimStreamData.StreamWelrivikOperationInfo",
          typeof(Model.StreamWelrivikOperationInfo)
        }
      };
      /// <summary>
      /// Shared by all instances. It stores every lookup result under the original name, null
      /// results included, so a repeated name skips the regex loop.
      /// </summary>
      private static readonly Dictionary<string, System.Type> typeCache = new Dictionary<string, System.Type>();

      /// <summary>
      /// The mapping is tried first. Only when it yields null is the raw assembly and type name
      /// pair loaded, and the result of either branch must pass AllowedInLog.
      /// </summary>
      public override System.Type BindToType(string assemblyName, string typeName)
      {
        // Null here does not mean the name matched no key. An unchanged name can still resolve if
        // Type.GetType finds it in the calling assembly or the core library.
        var backwards = FindTypeInBackwardsMapping(typeName);
        if (backwards == null)
        {
          // try to just resolve it as a normal type name
          var clr = Assembly.CreateQualifiedName(assemblyName, typeName);
          // Assembly.CreateQualifiedName("Asm", "Ns.T") gives "Ns.T, Asm". With throwOnError set
          // to true, a missing type throws from GetType itself, and ignoreCase lets names
          // differing only in case resolve.
          return AllowedInLog(System.Type.GetType(clr, true, true) ?? throw new SerializationException("Type not found: " + clr));
        }
        else
        {
          return AllowedInLog(backwards);
        }
      }

      /// <summary>
      /// Lets through only the types a log's parameters are made of: the maker's own types,
      /// primitives, enums, strings, colours, time spans and the generic collections, also as
      /// arrays and type arguments. Any other type, a delegate among them, is refused, so a log
      /// cannot make the formatter build it.
      /// </summary>
      private static System.Type AllowedInLog(System.Type type)
      {
        // The exception text carries the refused type's assembly qualified name.
        return IsLogType(type) ? type : throw new SerializationException("Type not allowed in a log: " + type.AssemblyQualifiedName);
      }

      private static bool IsLogType(System.Type type)
      {
        if (type.IsArray)
        {
          // Arrays are judged by their element type, recursively, so int[][] comes down to int.
          return IsLogType(type.GetElementType());
        }
        // Every type argument must pass on its own before the generic type itself is checked
        // below. List<string> passes; Dictionary<string, Action> fails because Action is none of
        // the accepted kinds.
        if (type.IsGenericType && !type.GetGenericArguments().All(IsLogType))
        {
          return false;
        }
        // The namespace test is a prefix match on "MeldeRix". Collection types pass only if they
        // come from the same assembly as object, so a System.Collections.Generic type defined in
        // another assembly is refused.
        return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(TimeSpan) || type == typeof(System.Drawing.Color)
          || (type.Namespace != null && type.Namespace.StartsWith("MeldeRix"))
          || (type.Namespace == "System.Collections.Generic" && type.Assembly == typeof(object).Assembly);
      }
      
      /// <summary>
      /// Used by both BindToType and GetParameterType, so reading objects and reading signatures
      /// share one cache.
      /// </summary>
      public static System.Type FindTypeInBackwardsMapping(string typeName)
      {
        if (typeCache.TryGetValue(typeName, out var cachedType))
        {
          return cachedType;
        }

        // Mappings are applied in turn to the whole name, so legacy names nested as generic
        // arguments are rewritten as well as the outer name.
        string transformedTypeName = typeName;

        // replace the legacy type names with the new ones, together with what follows them up to the next bracket
        foreach(var typeMapping in backwardsMapping)
        {
          var classMatcher = new Regex(typeMapping.Key + "(?!\\w)[^\\[\\]]*");
          transformedTypeName = classMatcher.Replace(transformedTypeName, typeMapping.Value.FullName);
          transformedTypeName = Regex.Replace(transformedTypeName, Regex.Escape(typeMapping.Key) + "(?!\\w)", typeMapping.Value.FullName);
        }

        // Without an assembly part, Type.GetType searches only the calling assembly and the core
        // library, and returns null rather than throwing when nothing is found.
        var transformedType = System.Type.GetType(transformedTypeName);
        typeCache.Add(typeName, transformedType);
        return transformedType;
      }
    }

    #region Member methods

    /// <summary>
    /// Returns the parameters of a method deserialized from a stream.
    /// </summary>
    /// <param name="stream"></param>
    /// <param name="method"></param> 
    /// <param name="version">Binary version of the log file</param>
    public override object[] ReadParameters(Stream stream, System.Reflection.MethodBase method, Version version)
    {
      // The loop count comes from the method's current parameter list, so the log must hold
      // exactly that many flag/data pairs in that order. Otherwise later blocks are misread.
      var parameterInfo = method.GetParameters();
      var parameters = new object[parameterInfo.Length];

      for (int i = 0; i < parameters.Length; i++)
      {
        // The first block of each pair is the flag written by WriteParameters. Only its first byte
        // is decoded.
        bool isNotNull = BitConverter.ToBoolean(Read(stream), 0);
        if (isNotNull)
        {
          byte[] serialized = Read(stream);
          // Each argument is deserialized from its own MemoryStream, so the formatter cannot read
          // past that argument's block into the next.
          MemoryStream serializedStream = new MemoryStream(serialized);
          object deserialized = readingFormatter.Deserialize(serializedStream);
          parameters[i] = deserialized;
        }
        else
        {
          parameters[i] = null;
        }
      }
      // Logs older than the version labelled "Extended MoveList" stored AddPostedMove's third
      // argument as a bare Optional<RtcpInfo>. It is wrapped here so the method receives the
      // PostedMoveInfo it now takes. Any other stored type makes the cast throw.
      if (method.Name.Equals("AddPostedMove") && version < (Version)"Extended MoveList")
      {
        // do backwards compatibility for rtcp
        var deserialized = new Model.PostedMoveInfo
        {
          RtcpInfo = (Optional<Model.RtcpInfo>) parameters[2]
        };
        parameters[2] = deserialized;
      }

      return parameters;
    }

    /// <summary>
    /// Writes a message method signature to the output stream.
    /// </summary>
    /// <param name="stream"></param>
    /// <param name="method"></param>
    public override void WriteMethodSignature(Stream stream, System.Reflection.MethodBase method)
    {
      // Write the method name first
      Append(stream, Encoding.ASCII.GetBytes(method.Name));
      // Get the method parameter descriptors
      ParameterInfo[] parameters = method.GetParameters();
      // Write the number of parameters
      Append(stream, BitConverter.GetBytes(parameters.Length));
      // Write down the type of the parameters
      foreach (ParameterInfo p in parameters)
      {
        // The name includes the assembly, its version and its key. Encoding.ASCII turns any
        // non-ASCII character into '?'.
        byte[] type = Encoding.ASCII.GetBytes(p.ParameterType.AssemblyQualifiedName);
        Append(stream, type);
      }
    }

    #region Helpers

    public override void WriteParameters(Stream stream, System.Reflection.MethodBase method, object[] parameters)
    {
      // The flag/data layout here is exactly what ReadParameters expects.
      // BitConverter.GetBytes(bool) gives a single byte, 1 or 0, and a null argument is written as
      // that byte alone.
      for (int i = 0; i < parameters.Length; i++)
      {
        if (parameters[i] == null)
        {
          Append(stream, BitConverter.GetBytes(false));
        }
        else
        {
          Append(stream, BitConverter.GetBytes(true));

          MemoryStream serializationStream = new MemoryStream();
          writingFormatter.Serialize(serializationStream, parameters[i]);
          // GetBuffer returns the stream's whole internal buffer, which can be longer than the
          // data, so only Length bytes are appended. This avoids the copy that ToArray would make.
          Append(stream, serializationStream.GetBuffer(), 0, (int)serializationStream.Length);
        }
      }
    }
    #endregion

    #endregion

    #endregion

    /// <summary>
    /// Index 2 of AddPostedMove is always reported as PostedMoveInfo, whatever name the signature
    /// recorded, because ReadParameters delivers a PostedMoveInfo there even for old logs that
    /// stored an Optional&lt;RtcpInfo&gt;. All other names go through the shared mapping, and one
    /// that cannot be resolved raises InvalidDataException.
    /// </summary>
    protected override System.Type GetParameterType(string methodName, string parameterTypeName, int index)
    {
      // recover the PostedMoveInfo object we created as a wrapper for serialization
      if (index == 2 && methodName == "AddPostedMove")
      {
        return typeof(Model.PostedMoveInfo);
      }
      return BackwardsBinder.FindTypeInBackwardsMapping(parameterTypeName)
        ?? throw new InvalidDataException("Type \"" + parameterTypeName + "\" was not found!");
    }
  }
}
