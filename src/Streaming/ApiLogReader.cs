using MeldeRix.Streaming.Model;
using System;
using System.IO;
using System.Diagnostics.CodeAnalysis;

namespace MeldeRix.Streaming
{
  public static class ApiLogReader
  {
    public static void Read(Stream stream, ISimulationStream handler)
    {
      Read(stream, handler, null);
    }

    public static void Read(Stream stream, ISimulationStream handler, Func<bool> continueCallback)
    {
      Read(stream, handler, continueCallback, true);
    }

    /// <summary>
    /// Replays a log into handler by invoking each recorded method in order. It stops when no
    /// further signature can be read or when continueCallback returns false.
    /// </summary>
    public static void Read(Stream stream, ISimulationStream handler, Func<bool> continueCallback, bool allowCaching)
    {
      var fileVersion = SerializeStrategyBase.ReadVersion(stream);
      var strategy = SerializeStrategyFactory.Create(fileVersion);

      // If the logfile is created with old version, messages are forwarded to target interface version, if possible.
      object targetHandler = SerializeStrategyFactory.CreateForwardingHandler(handler, fileVersion);
      // Recorded signatures are resolved against the forwarding handler's type, not against the
      // type of handler itself.
      Type interfaceType = targetHandler.GetType();

      bool useCachedData = false;
      while (continueCallback == null || continueCallback())
      {
        // Read next method signature
        var method = strategy.ReadMethodSignature(stream, interfaceType, fileVersion);

        if (method == null)
          break;

        var parameters = strategy.ReadParameters(stream, method, fileVersion);
        if (method.Name.Equals("AddOperation"))
        {
          // When AddOperation returns false and caching is allowed, the calls that follow are read
          // but not invoked until EndOfToolpath.
          useCachedData = !(bool)method.Invoke(targetHandler, parameters) && allowCaching;
        }
        else if (method.Name.Equals("EndOfToolpath"))
        {
          method.Invoke(targetHandler, parameters);
          // EndOfToolpath is always invoked, and it ends any skipping.
          useCachedData = false;
        }
        else if (!useCachedData)
        {
          // If we are using cached data , the input stream is advanced but the stream data is not used.
          method.Invoke(targetHandler, parameters);
        }
      }
    }
  }
}
