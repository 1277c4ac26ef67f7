// Part of the Visual Studio stand-in: one dispatching object that answers a COM interface of the
// IDE with the members that the extension calls, so that no class is written per interface.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace VisualStudio.StandIn
{
    /// <summary>
    /// Members are answered by name (a property getter is "get_Name"); events are kept and raised
    /// by name. A member without an answer throws NotImplementedException, as a missing part of
    /// the stand-in.
    /// </summary>
    public sealed class Fake : RealProxy, IRemotingTypeInfo
    {
        private readonly Dictionary<string, Func<object[], object>> members = new Dictionary<string, Func<object[], object>>();
        private readonly Dictionary<string, Delegate> events = new Dictionary<string, Delegate>();
        private readonly Type[] interfaces;

        private Fake(Type[] interfaces) : base(interfaces[0])
        {
            this.interfaces = interfaces;
        }

        public static T Of<T>(out Fake fake, params Type[] moreInterfaces)
        {
            fake = new Fake(new[] { typeof(T) }.Concat(moreInterfaces).ToArray());
            return (T)fake.GetTransparentProxy();
        }

        public static T Of<T>(params (string Name, Func<object[], object> Answer)[] answers)
        {
            return Of<T>(Type.EmptyTypes, answers);
        }

        public static T Of<T>(Type[] moreInterfaces, params (string Name, Func<object[], object> Answer)[] answers)
        {
            var proxy = Of<T>(out Fake fake, moreInterfaces);
            foreach (var (name, answer) in answers)
                fake.On(name, answer);
            return proxy;
        }

        public Fake On(string name, Func<object[], object> answer)
        {
            members[name] = answer;
            return this;
        }

        /// <summary>
        /// Calls each handler of the event; ref arguments are written back into args.
        /// </summary>
        public void Raise(string eventName, params object[] args)
        {
            if (events.TryGetValue(eventName, out var handlers))
                foreach (var handler in handlers.GetInvocationList())
                {
                    var copy = (object[])args.Clone();
                    handler.Method.Invoke(handler.Target, copy);
                    Array.Copy(copy, args, args.Length);
                }
        }

        public string TypeName { get; set; }

        public bool CanCastTo(Type fromType, object o)
        {
            return fromType == typeof(object) || interfaces.Any(i => fromType.IsAssignableFrom(i));
        }

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            var name = call.MethodName;
            object result;
            var args = call.Args;
            if (name.StartsWith("add_") || name.StartsWith("remove_"))
            {
                var eventName = name.Substring(name.IndexOf('_') + 1);
                events.TryGetValue(eventName, out var current);
                // Handlers are only stored here, and they run only when Raise is called, unlike
                // Visual Studio, which raises its events itself as the IDE acts.
                events[eventName] = name[0] == 'a' ? Delegate.Combine(current, (Delegate)args[0]) : Delegate.Remove(current, (Delegate)args[0]);
                result = null;
            }
            else if (members.TryGetValue(name, out var answer))
            {
                try
                {
                    result = answer(args);
                    var returnType = ((System.Reflection.MethodInfo)call.MethodBase).ReturnType;
                    if (returnType == typeof(void))
                        result = null;
                    else if (result != null && !returnType.IsInstanceOfType(result))
                        throw new InvalidCastException(interfaces[0].Name + "." + name + " answered a " + result.GetType().Name);
                }
                catch (Exception ex)
                {
                    return new ReturnMessage(ex, call);
                }
            }
            else if (name == "GetHashCode")
                result = System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
            else if (name == "Equals")
                result = ReferenceEquals(args[0], GetTransparentProxy());
            else if (name == "ToString")
                result = "stand-in " + interfaces[0].Name;
            else
                return new ReturnMessage(new NotImplementedException(interfaces[0].Name + "." + name + " is not part of the stand-in"), call);

            return new ReturnMessage(result, args, args.Length, call.LogicalCallContext, call);
        }
    }
}
