/*
 * Scans the executing assembly for types marked with MessageReceiverAttribute and looks through
 * their non-public static methods for MessageHandleAttribute. It then logs how many seconds the
 * pass took.
 */
using System;
using System.Reflection;

using UnityEngine;


namespace Blocks
{
    internal static class Reflection
    {
        internal static void Inject()
        {
            // realtimeSinceStartup is not affected by time scale, so the logged duration is
            // wall-clock time.
            var tBegin = Time.realtimeSinceStartup;
            Assembly assembly = Assembly.GetExecutingAssembly();
            Type[] types = assembly.GetTypes();

           
            foreach (Type type in types)
            {
                
                // Passing true also finds the attribute when it is declared on a base class.
                var rcvAttributes = type.GetCustomAttributes(typeof(MessageReceiverAttribute), true);
                if (rcvAttributes.Length == 0)
                {
                    continue;
                }

                // Only non-public static methods are returned; public or instance methods are
                // never examined.
                MethodInfo[] methodInfos = type.GetMethods(BindingFlags.NonPublic | BindingFlags.Static);
                foreach (MethodInfo methodInfo in methodInfos)
                {
                    var attributes = methodInfo.GetCustomAttributes(typeof(MessageHandleAttribute), true);
                    if (attributes.Length == 0)
                    {
                        continue;
                    }
                }
            }
            var tEnd = Time.realtimeSinceStartup - tBegin;
            Debug.Log("RegistHandles use :" + tEnd + "s");
        }
        
        

    }
}
