using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using MeldeRix.Util;

namespace MeldeRix
{
    /// <summary>
    /// Use this to track if a field has to be ignored when comparing objects
    /// </summary>
    public class ObjectChangeTrackerIgnoreAttribute : Attribute
    {
    }

    /// <summary>
    /// Use this to stop iteration and use Serialization to compare objects
    /// </summary>
    public class StopReflectionAndCloneUsingSerializazionAttribute : Attribute
    {
        /// <summary>
        /// AlwaysUpdate is stored for callers inside this assembly; the tracker below reads only
        /// whether the attribute is present.
        /// </summary>
        public StopReflectionAndCloneUsingSerializazionAttribute(bool alwaysUpdate = false)
        {
             AlwaysUpdate = alwaysUpdate;
        }

        internal bool AlwaysUpdate { get; }
    }

    /// <summary>
    /// Compare Object based Reflection
    /// </summary>
    public class ObjectChangeTracker
    {
        #region object

        /// <summary>
        /// Initializes a new instance of the <see cref="ObjectChangeTracker"/> class.
        /// </summary>
        /// <param name="activeInstance">The active instance.</param>
        public ObjectChangeTracker(object activeInstance)
        {
            TrackedObject = activeInstance;
            // Changes are kept on a stack so Restore undoes the most recent one first.
            settingChanges = new Stack<SettingChange>();
        }

        #endregion

        /// <summary>
        /// Gets the object that is tracked
        /// </summary>
        public object TrackedObject { get; }

        /// <summary>
        /// Commits all changes tracked to the TrackedObject
        /// </summary>
        public void Commit()
        {
            // Dropping the recorded changes makes the current values the new committed state; the
            // backup is refreshed so later diffs start from here.
            settingChanges.Clear();
            if (isTracking)
            {
                // update backup
                RefreshBackupObject();
            }
        }

        /// <summary>
        /// Restores the object to the previous committed state
        /// </summary>
        public void Restore()
        {
            if (isTracking)
            {
                // Changes made since the last backup are recorded first, otherwise Restore would
                // miss edits made after the last HasChanged call.
                TrackChanges();
            }

            while (settingChanges.Count != 0)
            {
                // Each change writes back its PreviousValue, and popping in reverse order leaves
                // the oldest recorded value in place when a field changed more than once.
                SettingChange change = settingChanges.Pop();
                object instance = TrackedObject;
                RecursiveSetValue(change, 0, instance);
            }

            if (isTracking)
            {
                // The backup must match the restored object, or the next diff would report the
                // undo as a new change.
                RefreshBackupObject();
            }
        }

        /// <summary>
        /// Gets whether changes have been tracked since the last Restore() or Commit()
        /// </summary>
        /// <returns></returns>
        public bool HasChanged()
        {
            if (isTracking)
            {
                // Diffing also refreshes the backup, so each edit is recorded once, however often
                // this is called.
                TrackChanges();
            }
            return settingChanges.Count != 0;
        }

        /// <summary>
        /// Stops change tracking
        /// </summary>
        public void StopTracking()
        {
            // Pending edits are captured before tracking stops so a later Restore can still undo
            // them.
            if (!isTracking) throw new InvalidOperationException();
            TrackChanges();
            isTracking = false;
        }

        /// <summary>
        /// Starts change tracking
        /// </summary>
        public void StartTracking()
        {
            if (isTracking) throw new InvalidOperationException();
            isTracking = true;
            // The backup is taken when tracking starts; every later diff is measured against it.
            RefreshBackupObject();
        }

        #region private

        private object backupInstance;
        private readonly Stack<SettingChange> settingChanges;
        private bool isTracking;

        /// <summary>
        /// Merges the specified SRC.
        /// All fields of SRC will be copied to dest.
        /// </summary>
        /// <param name="src">The SRC.</param>
        /// <param name="dest">The dest.</param>
        public static void Merge(object src, object dest)
        {
            // Each difference is recorded with the src value as PreviousValue and then applied to
            // dest, so dest ends with src's non-private fields.
            Merge(src, dest, new Stack<SettingChange>());
        }

        private static T CloneUsingSerialization<T>(T thing)
        {
            BinaryFormatter formatter = new BinaryFormatter();
            MemoryStream buffer = new MemoryStream();
            formatter.Serialize(buffer, thing);

            // Rewinding is required; without it Deserialize would read from the end of the stream.
            buffer.Position = 0;
            return (T) formatter.Deserialize(buffer);
        }

        /// <summary>
        /// Refreshes the backup object.
        /// </summary>
        /// <returns></returns>
        private void RefreshBackupObject()
        {
            if (!isTracking) throw new InvalidOperationException();
            // A deep copy is required; a shallow one would share nested objects and no later edit
            // could show up as a difference.
            backupInstance = CloneUsingSerialization(TrackedObject);
        }

        /// <summary>
        /// Tracks the changes of the ref roLib object.
        /// </summary>
        private void TrackChanges()
        {
            if (!isTracking) throw new InvalidOperationException();
            // The backup is the source and the live object the destination, so PreviousValue holds
            // the backed-up value.
            InterateThroughSimulationSettingFields(TrackedObject.GetType(), backupInstance, TrackedObject, new Stack<string>(), settingChanges);
            // refresh backup object
            RefreshBackupObject();
        }

        private static void Merge(object src, object dest, Stack<SettingChange> settingChanges)
        {
            // Every change is applied before return, so the stack is empty afterwards.
            InterateThroughSimulationSettingFields(dest.GetType(), src, dest, new Stack<string>(), settingChanges);
            while (settingChanges.Count != 0)
            {
                SettingChange change = settingChanges.Pop();
                object instance = dest;
                RecursiveSetValue(change, 0, instance);
            }
        }
        /// <summary>
        /// Interates through simulation setting fields.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="srcObj">The SRC object.</param>
        /// <param name="destObj">The dest object.</param>
        /// <param name="reflectionPath">The reflection store.</param>
        /// <returns></returns>
        private static void InterateThroughSimulationSettingFields(Type type, object srcObj, object destObj, Stack<string> reflectionPath, Stack<SettingChange> settingChanges)
        {
            // lets check run time types
            if (!type.Equals(srcObj.GetType()) || !type.Equals(destObj.GetType()))
                throw new InvalidOperationException("Not allowed to have different runtime types in SettingsObject");
            
            // Private fields are skipped below, so only public, internal and protected instance
            // fields take part.
            FieldInfo[] fields = type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (FieldInfo field in fields)
            {
                if (field.IsPrivate || field.IsDefined(typeof (ObjectChangeTrackerIgnoreAttribute), true)) continue;

                // The path names the field chain from the root; it is popped at the end of each
                // iteration so siblings share the prefix.
                reflectionPath.Push(field.Name);

                bool hasValueChanged = false;
                bool recurse = true;
                
                object src = field.GetValue(srcObj);
                object dest = field.GetValue(destObj);

                // Both null means equal with nothing below to compare.
                if (src == null && dest == null)
                {
                    // src = null ; dest = null -> recursion not needed 
                    recurse = false;
                }
                else if (src == null || dest == null)
                {
                    // oneof is null -> changeProbeblyNeeded
                    hasValueChanged = true;
                }
                else
                {
                    // lets check the types
                    // if its not a struct
                    bool stop = field.FieldType.IsPrimitive
                        || field.FieldType.IsEnum
                        || field.FieldType == typeof (Color)
                        || field.FieldType == typeof(string)
                        || field.FieldType == typeof(decimal)
                        || field.FieldType.IsArray
                        || ( field.FieldType.IsGenericType 
                                && field.FieldType.GetGenericTypeDefinition() == typeof (Nullable<>))
                        || (field.FieldType.IsGenericType
                                && field.FieldType.GetGenericTypeDefinition() == typeof(ImplicitNullable<>))
                        || field.FieldType == typeof(Vectord);
                    // Fields not stopped by type can still be stopped by an attribute on the field
                    // or on its type.
                    if (!stop)
                    {
                        // by definition
                        stop = field.IsDefined(typeof (StopReflectionAndCloneUsingSerializazionAttribute), true);
                        if (!stop)
                        {
                            // by type
                            stop = field.FieldType.IsDefined(typeof (StopReflectionAndCloneUsingSerializazionAttribute), true);
                        }
                    }

                    if (stop)
                    {
                        recurse = false;
                        // we need to stop because its a propertie which should not be reflected
                        // and get compared by Equals function
                        if (field.FieldType.IsArray)
                        {
                            Array a = ((Array)src);
                            Array b = ((Array)dest);
                            // Only one-dimensional arrays are supported; any other rank throws
                            // instead of comparing.
                            if (a.Rank != 1 || b.Rank != 1) throw new InvalidOperationException("Rank of Array is required to be 1");
                            if (a.GetLength(0) != b.GetLength(0))
                            {
                                hasValueChanged = true;
                            }
                            else
                            {
                                for (int i = 0; i != a.GetLength(0); i++)
                                {
                                    // Elements are compared with object.Equals, so arrays of
                                    // reference types count as equal only where the elements'
                                    // Equals says so.
                                    if (!Equals(a.GetValue(i), b.GetValue(i)))
                                    {
                                        hasValueChanged = true;
                                        break;
                                    }
                                }
                            }
                        }
                        else if (!src.Equals(dest))
                        {
                            hasValueChanged = true;
                        }
                    }
                }

                if (hasValueChanged)
                {
                    string[] path = reflectionPath.ToArray();
                    // Stack.ToArray returns the newest entry first; reversing gives the
                    // root-to-leaf order that RecursiveSetValue walks.
                    Array.Reverse(path, 0, path.Length);

                    DebugWin.WriteLine("TrackedChange: " + path[path.Length - 1]);

                    // Both values are cloned so later edits to the live object cannot alter the
                    // recorded change.
                    object changedFrom = src == null ? null : CloneUsingSerialization(src);
                    object changedTo = dest == null ? null : CloneUsingSerialization(dest);
                    settingChanges.Push(new SettingChange(path, changedFrom, changedTo));
                    // A whole changed value is replaced, so its children need no separate entries.
                    recurse = false;
                }

                if (recurse)
                {
                    // Recursion uses src's runtime type, and the check at the top throws if dest's
                    // type differs.
                    InterateThroughSimulationSettingFields(src.GetType(), src, dest, reflectionPath, settingChanges);
                }

                reflectionPath.Pop();
            }
        }

        /// <summary>
        /// Recursive SetValue for Struct and references
        /// </summary>
        private static void RecursiveSetValue(SettingChange aChange, int i, object currentObj)
        {
            FieldInfo fieldInfo = currentObj.GetType().GetField(aChange.Path[i], BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

            if (i == aChange.Path.Length - 1)
            {
                // The final path element receives the recorded value directly.
                fieldInfo.SetValue(currentObj, aChange.PreviousValue);
            }
            else
            {
                object child = fieldInfo.GetValue(currentObj);
                RecursiveSetValue(aChange, i + 1, child);
                // The child is written back because a struct field yields a boxed copy; without
                // this the nested change would be lost.
                fieldInfo.SetValue(currentObj, child);
            }
        }

        /// <summary>
        /// Privat / internal representation of change
        /// </summary>
        private class SettingChange
        {
            public SettingChange(string[] path, object previousValue, object newValue)
            {
                Path = path;
                PreviousValue = previousValue;
                NewValue = newValue;
            }

            public string[] Path { get; }

            public object PreviousValue { get; }

            public object NewValue { get; }
        }

        #endregion
    }
}
