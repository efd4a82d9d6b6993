using MeldeRix.Streaming.Model;
using System.Reflection;
using System.Diagnostics.CodeAnalysis;

namespace MeldeRix.Streaming
{
  /// <summary>
  /// Records each logged call as a method signature followed by its parameters, in the
  /// Version.Current format that ApiLogReader replays.
  /// </summary>
  public class ApiLogWriter : SimulationStreamLogger
  {
    private readonly System.IO.Stream stream;
    private readonly SerializeStrategyBase serializer;

    /// <summary>
    /// Initializes a new instance of the ApiLogWriter class.
    /// </summary>
    /// <param name="stream">The stream the log is written to.</param>
    public ApiLogWriter(System.IO.Stream stream)
    {
      this.stream = stream;
      this.serializer = SerializeStrategyFactory.Create(Version.Current);

      // The version of the file is written once at the stream's start for the session.
      SerializeStrategyBase.AppendVersion(stream, Version.Current);
    }

    protected override void Log(System.Reflection.MethodBase method, params object[] parameters)
    {
      CheckSignature(method, parameters);
      serializer.WriteMethodSignature(stream, method);
      serializer.WriteParameters(stream, method, parameters);
    }

    public override void EndSession(string apilogFile)
    {
      base.EndSession(apilogFile);
      // The stream is closed here, so nothing can be logged after EndSession.
      stream.Close();
    }
  }
}
