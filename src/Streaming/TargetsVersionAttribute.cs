using System;

namespace MeldeRix.Streaming
{
	/// <summary>
	/// A class attribute used to indicate a specific version of the streaming protocol implemented by the class.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
	public class TargetsVersionAttribute : Attribute
	{
		/// <summary>
		/// Creates a new instance of <see cref="TargetsVersionAttribute"/> with the specified version name.
		/// </summary>
		/// <param name="versionName">The version name to indicate.</param>
		public TargetsVersionAttribute(string versionName)
		{
			// Version here binds to the static FromName of the Version type, not to the property
			// of the same name. With Inherited = false, derived classes need their own attribute.
			Version = Version.FromName(versionName);
		}

		/// <summary>
		/// The version of the streaming protocol implemented by the class
		/// </summary>
		public Version Version { get; private set; }
	}
}
