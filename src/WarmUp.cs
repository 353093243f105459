/*
 * Forces the JIT to compile every declared method and constructor of the mod's own assembly, once
 * per process, the first time a world starts. Abstract and generic methods and open generic types
 * are skipped, and the pass is timed with the number of methods prepared.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Wispbone
{
    /// <summary>
    /// Jits the mod's method bodies up front when the world starts, so that the cost of their first
    /// calls doesn't land during play. Reports how many methods it prepared.
    /// </summary>
    internal static class WarmUp
    {
        private const BindingFlags Declared = BindingFlags.DeclaredOnly | BindingFlags.Instance
            | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Static, so later world starts in the same process skip the pass.
        /// </summary>
        private static bool _done;

        public static void Run()
        {
            if (_done)
            {
                return;
            }
            _done = true;
            long start = Timings.Start();
            int prepared = 0;
            try
            {
                Type[] types;
                try
                {
                    types = typeof(Plugin).Assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    // If some types fail to load, the exception's Types array still holds the ones
                    // that loaded, with nulls in place of the rest.
                    types = e.Types;
                }
                foreach (var type in types)
                {
                    // Open generic types can't be compiled without type arguments.
                    if (type == null || type.ContainsGenericParameters)
                    {
                        continue;
                    }
                    foreach (var method in type.GetMethods(Declared))
                    {
                        prepared += Prepare(method);
                    }
                    foreach (var constructor in type.GetConstructors(Declared))
                    {
                        prepared += Prepare(constructor);
                    }
                }
            }
            finally
            {
                Timings.Stop(Timings.WarmUp, start, items: prepared);
            }
        }

        private static int Prepare(MethodBase method)
        {
            if (method.IsAbstract || method.ContainsGenericParameters)
            {
                return 0;
            }
            // A method that fails to prepare counts as zero and doesn't stop the pass.
            try
            {
                RuntimeHelpers.PrepareMethod(method.MethodHandle);
                return 1;
            }
            catch (Exception)
            {
                return 0;
            }
        }
    }
}
