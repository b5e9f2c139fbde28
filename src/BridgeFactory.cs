using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Belledex
{
    /// <summary>
    /// Marks a type whose static constructor registers Belledex bridge constructors.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    internal class StaticBelledexBridgeInitializerAttribute : Attribute
    {
    }

    /// <summary>
    /// Marks a type whose static constructor registers platform bridge constructors.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    internal class StaticPlatformBridgeInitializerAttribute : Attribute
    {
    }

    /// <summary>
    /// Builds bridges by platform name. A type registers its constructors in its static
    /// constructor; before each look-up the factory runs the static constructors of the loaded
    /// types that carry the matching initializer attribute.
    /// </summary>
    internal static class BridgeFactory
    {
        private static readonly Dictionary<string, Func<IBelledexBridge>> _belledexBridgeConstructors = new Dictionary<string, Func<IBelledexBridge>>();
        private static readonly Dictionary<string, Func<IPlatformBridge>> _platformBridgeConstructors = new Dictionary<string, Func<IPlatformBridge>>();

        internal static void RegisterBelledexBridgeConstructor(string platform, Func<IBelledexBridge> constructor)
        {
            _belledexBridgeConstructors[platform] = constructor;
        }

        internal static void RegisterPlatformBridgeConstructor(string platform, Func<IPlatformBridge> constructor)
        {
            _platformBridgeConstructors[platform] = constructor;
        }

        internal static IBelledexBridge ConstructBelledexBridge(string platform)
        {
            RunStaticInitializers(typeof(StaticBelledexBridgeInitializerAttribute));
            return _belledexBridgeConstructors.TryGetValue(platform, out var constructor) ? constructor() : null;
        }

        internal static IPlatformBridge ConstructPlatformBridge(string platform)
        {
            RunStaticInitializers(typeof(StaticPlatformBridgeInitializerAttribute));
            return _platformBridgeConstructors.TryGetValue(platform, out var constructor) ? constructor() : null;
        }

        private static void RunStaticInitializers(Type initializerAttribute)
        {
            // Only this assembly and those built against it can carry the attribute.
            var own = typeof(BridgeFactory).Assembly;
            var assemblies = AppDomain.CurrentDomain.GetAssemblies()
                .Where(assembly => assembly == own || assembly.GetReferencedAssemblies().Any(name => name.Name == own.GetName().Name));
            foreach (var type in assemblies.SelectMany(assembly => assembly.GetTypes()))
            {
                if (type.IsDefined(initializerAttribute, false))
                {
                    RuntimeHelpers.RunClassConstructor(type.TypeHandle);
                }
            }
        }
    }
}
