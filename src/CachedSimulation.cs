/*
 * Records a sequence of method calls as reflection handles plus argument arrays and replays them
 * later onto any handler object. AddCachedCall interns each MethodBase into a CachedMethod with a
 * sequential id. Process resolves each recorded method on the handler's runtime type by name and
 * parameter types and invokes the calls in recorded order. The two Append methods copy the slice
 * of another instance's calls that belongs to one operation, re-resolving each method against
 * ISimulationStream before recording it here.
 */
using MeldeRix.Streaming.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace MeldeRix
{
    public class CachedSimulation
    {
        /// <summary>
        /// Equality and hash use only the id assigned by the owning CachedSimulation; name and
        /// parameter types are not compared.
        /// </summary>
        public class CachedMethod
        {
            private readonly int id;
            internal CachedMethod(string name, Type[] parameterTypes, int id)
            {
                Name = name;
                ParameterTypes = parameterTypes;
                this.id = id;
            }
            public string Name { get; private set; }
            public Type[] ParameterTypes { get; private set; }

            public override bool Equals(object obj)
            {
                return obj is CachedMethod other && id == other.id;
            }

            public override int GetHashCode()
            {
                return id;
            }
        }

        public class CachedCall
        {
            internal CachedCall(CachedMethod method, object[] parameters)
            {
                Method = method;
                Parameters = parameters;
            }

            public CachedMethod Method { get; private set; }
            public object[] Parameters { get; private set; }
        }

        /// <summary>
        /// Interning table whose Count supplies the next id, so ids run 0, 1, 2 in first-seen
        /// order.
        /// </summary>
        private readonly Dictionary<MethodBase, CachedMethod> knownMethods;

        public CachedSimulation()
        {
            CachedApiCalls = new List<CachedCall>();
            knownMethods = new Dictionary<MethodBase, CachedMethod>();
        }

        public List<CachedCall> CachedApiCalls { get; }

        public void AddCachedCall(MethodBase method, object[] parameters)
        {
            if (!knownMethods.TryGetValue(method, out var cachedMethod))
            {
                var parameterTypes = method.GetParameters().Select(x => x.ParameterType).ToArray();
                var id = knownMethods.Count;
                cachedMethod = new CachedMethod(method.Name, parameterTypes, id);
                knownMethods.Add(method, cachedMethod);
            }

            CachedApiCalls.Add(new CachedCall(cachedMethod, parameters));
        }

        public delegate bool ProgressCallback(float progress);
        /// <summary>
        /// Progress is reported as 0 before the first call and then as the fraction done after each
        /// call; with 4 calls the values are 0.25, 0.5, 0.75 and 1. A callback returning false
        /// stops the replay after the current call.
        /// </summary>
        public void Process<HANDLER_TYPE>(HANDLER_TYPE handler, ProgressCallback progressCallback = null)
        {
            // Local cache, so each distinct recorded method is looked up on the handler only once
            // per replay.
            var knownMethodBases = new Dictionary<CachedMethod, MethodBase>();
            if(progressCallback != null)
            {
                progressCallback(0);
            }

            var counter = 0;
            foreach(var call in CachedApiCalls)
            {
                var cachedMethod = call.Method;
                if(!knownMethodBases.TryGetValue(cachedMethod, out var method))
                {
                    method = handler.GetType().GetMethod(cachedMethod.Name, cachedMethod.ParameterTypes);
                    knownMethodBases.Add(cachedMethod, method);
                }

                method.Invoke(handler, call.Parameters);

                if(progressCallback != null)
                {
                    var doesSignal = progressCallback(++counter / (float)CachedApiCalls.Count);
                    if(!doesSignal)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Copies the calls that lie between the AddOperation whose first argument equals op and
        /// either the next AddOperation for another op or the next EndOfToolpath. The bounding
        /// calls themselves are not copied.
        /// </summary>
        public void AppendVerifyMovesFrom(CachedSimulation source, OperationInfo op)
        {
            var started = false;
            var calls = source.CachedApiCalls;
            for (var i = 0; i < calls.Count; i++)
            {
                if (calls[i].Method.Name == "AddOperation")
                {
                    if (op.Equals(calls[i].Parameters[0] as OperationInfo))
                    {
                        started = true;
                    }
                    else if (started)
                    {
                        // We started and we found the next op - that means we are done
                        break;
                    }
                }
                else if (started && calls[i].Method.Name == "EndOfToolpath")
                {
                    break;
                }
                else if (started && calls[i].Method.Name != "SetProgressInfo") // Progress info does not make sense for a single op so we don't copy it
                {
                    // The method is re-resolved on ISimulationStream by name and parameter types,
                    // so it gets an id in this instance's table rather than the source's.
                    AddCachedCall(typeof(MeldeRix.Streaming.Model.ISimulationStream).GetMethod(calls[i].Method.Name, calls[i].Method.ParameterTypes), calls[i].Parameters);
                }
            }
        }

        /// <summary>
        /// Scans the whole source once per entry in opInfos, so operations are appended in opInfos
        /// order. For each one, copying starts at a SetMachineSimulationOperation whose OperationId
        /// is the same sub-operation as op, and that call is included. It stops at the next
        /// SetMachineSimulationOperation for another sub-operation, or at EndOfPostedData, which
        /// ends the scan even before any match.
        /// </summary>
        public void AppendPostedMovesFrom(CachedSimulation source, IEnumerable<OperationInfo> opInfos)
        {
            foreach(var op in opInfos)
            {
                var started = false;
                var calls = source.CachedApiCalls;
                for (var i = 0; i < calls.Count; i++)
                {
                    if (calls[i].Method.Name == "SetMachineSimulationOperation")
                    {
                        if (calls[i].Parameters[0] is OperationId id && op.OperationId.IsSameSubOperation(id))
                        {
                            started = true;
                            AddCachedCall(typeof(MeldeRix.Streaming.Model.ISimulationStream).GetMethod(calls[i].Method.Name, calls[i].Method.ParameterTypes), calls[i].Parameters);
                        }
                        else if (started)
                        {
                            // We started and we found the next op - that means we are done
                            break;
                        }
                    }
                    else if (calls[i].Method.Name == "EndOfPostedData")
                    {
                        break;
                    }
                    else if (started)
                    {
                        AddCachedCall(typeof(MeldeRix.Streaming.Model.ISimulationStream).GetMethod(calls[i].Method.Name, calls[i].Method.ParameterTypes), calls[i].Parameters);
                    }
                }
            }
        }
    }
}
