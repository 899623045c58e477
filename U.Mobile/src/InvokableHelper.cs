/*
 * Looks up an object's public events, properties and methods by name at run time and gets, sets,
 * subscribes or calls them through reflection. Every public member first caches the reflected
 * members for the instance's runtime type in static dictionaries, then searches the cached list in
 * order. Events and properties are reached only when they carry InvokableAttribute. Methods are
 * matched by name and argument types with no attribute check. The caches are static and shared by
 * all callers, and no entry is ever removed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace U.Mobile
{
    internal static class InvokableHelper
    {
        /// <summary>
        /// Holds the attributes of each event, property or method, filled once per member by
        /// CacheAttributes(MemberInfo).
        /// </summary>
        private static Dictionary<MemberInfo, List<Attribute>> attributeCache = new Dictionary<MemberInfo, List<Attribute>>();
        private static Dictionary<Type, List<EventInfo>> eventCache = new Dictionary<Type, List<EventInfo>>();
        private static Dictionary<Type, List<MethodInfo>> methodCache = new Dictionary<Type, List<MethodInfo>>();
        private static Dictionary<Type, List<PropertyInfo>> propertyCache = new Dictionary<Type, List<PropertyInfo>>();
        /// <summary>
        /// Kept apart from attributeCache: Type derives from MemberInfo, and a Type argument binds
        /// to the Type overloads, which read only this dictionary.
        /// </summary>
        private static Dictionary<Type, List<Attribute>> typeAttributeCache = new Dictionary<Type, List<Attribute>>();

        public static void AddHandler(object instance, string eventName, Delegate handler)
        {
            Type type = instance.GetType();
            // Scans the type only when it has no entry yet; a type with no public events never
            // gets one, so it is scanned again on every call and the lookup below returns null.
            CacheEvent(type);
            EventInfo eventInfo = GetEventFromCache(type, eventName);
            // An unknown event name or an event without InvokableAttribute is skipped silently,
            // with no exception.
            if (eventInfo != null && GetAttribute<InvokableAttribute>(eventInfo) != null)
            {
                eventInfo.AddEventHandler(instance, handler);
            }
        }

        public static void RemoveHandler(object instance, string eventName, Delegate handler)
        {
            Type type = instance.GetType();
            CacheEvent(type);
            EventInfo eventInfo = GetEventFromCache(type, eventName);
            if (eventInfo != null && GetAttribute<InvokableAttribute>(eventInfo) != null)
            {
                eventInfo.RemoveEventHandler(instance, handler);
            }
        }

        /// <summary>
        /// Returns null for a missing or unmarked property and also when the property's value is
        /// null, so the two results look the same to the caller.
        /// </summary>
        public static object GetProperty(object instance, string propertyName)
        {
            Type type = instance.GetType();
            CacheProperties(type);
            PropertyInfo propertyInfo = GetPropertyFromCache(type, propertyName);
            if (propertyInfo != null && GetAttribute<InvokableAttribute>(propertyInfo) != null)
            {
                return propertyInfo.GetValue(instance, null);
            }
            return null;
        }

        public static void SetProperty(object instance, string propertyName, object value)
        {
            Type type = instance.GetType();
            CacheProperties(type);
            PropertyInfo propertyInfo = GetPropertyFromCache(type, propertyName);
            if (propertyInfo != null && GetAttribute<InvokableAttribute>(propertyInfo) != null)
            {
                // The value is passed to reflection as is; if it cannot be converted to the
                // property type, SetValue throws ArgumentException.
                propertyInfo.SetValue(instance, value, null);
            }
        }

        /// <summary>
        /// Methods need no InvokableAttribute. If several cached overloads accept the arguments,
        /// for example when a null argument fits any parameter, the first in GetMethods order is
        /// called. If none matches, methodInfo is null and the call fails with an exception instead
        /// of returning null.
        /// </summary>
        public static object Invoke(object instance, string method, params object[] args)
        {
            Type type = instance.GetType();
            CacheMethods(type);
            MethodInfo methodInfo = GetMethodFromCache(type, method, args);
            return methodInfo.Invoke(instance, args);
        }

        public static T GetAttribute<T>(MemberInfo memberInfo) where T : Attribute
        {
            CacheAttributes(memberInfo);
            // The first attribute that is T or derives from T wins; with none, default(T) is null.
            foreach (Attribute attribute in attributeCache[memberInfo])
            {
                if (attribute is T)
                {
                    return (T)attribute;
                }
            }
            return default(T);
        }

        public static T GetAttribute<T>(Type type) where T : Attribute
        {
            CacheAttributes(type);
            foreach (Attribute attribute in typeAttributeCache[type])
            {
                if (attribute is T)
                {
                    return (T)attribute;
                }
            }
            return default(T);
        }

        /// <summary>
        /// Returns, in reflection order, each public property of the type that carries an attribute
        /// of type T.
        /// </summary>
        private static List<PropertyInfo> GetProperties<T>(Type instanceType) where T : Attribute
        {
            CacheProperties(instanceType);
            List<PropertyInfo> result = new List<PropertyInfo>();
            foreach (PropertyInfo propertyInfo in propertyCache[instanceType])
            {
                if (GetAttribute<T>(propertyInfo) != null)
                {
                    result.Add(propertyInfo);
                }
            }
            return result;
        }

        private static void CacheAttributes(MemberInfo memberInfo)
        {
            if (!attributeCache.ContainsKey(memberInfo))
            {
                // Passing true asks reflection to include inherited attributes as well.
                object[] attributes = memberInfo.GetCustomAttributes(true);
                List<Attribute> list = new List<Attribute>();
                attributeCache.Add(memberInfo, list);
                foreach (Attribute attribute in attributes)
                {
                    list.Add(attribute);
                }
            }
        }

        private static void CacheAttributes(Type type)
        {
            if (!typeAttributeCache.ContainsKey(type))
            {
                object[] attributes = type.GetCustomAttributes(true);
                List<Attribute> list = new List<Attribute>();
                typeAttributeCache.Add(type, list);
                foreach (Attribute attribute in attributes)
                {
                    list.Add(attribute);
                }
            }
        }

        private static void CacheEvent(Type type)
        {
            if (!eventCache.ContainsKey(type))
            {
                // GetEvents() yields public events only, inherited ones included, so non-public
                // events cannot be reached by name.
                foreach (EventInfo eventInfo in type.GetEvents())
                {
                    CacheEvent(type, eventInfo);
                }
            }
        }

        private static void CacheEvent(Type type, EventInfo ei)
        {
            // Appends one event to the type's list, creating the list on first use; the Contains
            // check keeps an event from being listed twice.
            if (eventCache.ContainsKey(type))
            {
                if (!eventCache[type].Contains(ei))
                {
                    eventCache[type].Add(ei);
                }
            }
            else
            {
                List<EventInfo> list = new List<EventInfo>();
                eventCache.Add(type, list);
                list.Add(ei);
            }
        }

        private static void CacheMethods(Type type)
        {
            if (!methodCache.ContainsKey(type))
            {
                // GetMethods() includes inherited public methods such as ToString, so those names
                // can also be called through Invoke.
                foreach (MethodInfo methodInfo in type.GetMethods())
                {
                    CacheMethod(type, methodInfo);
                }
            }
        }

        private static void CacheMethod(Type type, MethodInfo method)
        {
            if (methodCache.ContainsKey(type))
            {
                if (!methodCache[type].Contains(method))
                {
                    methodCache[type].Add(method);
                }
            }
            else
            {
                List<MethodInfo> list = new List<MethodInfo>();
                methodCache.Add(type, list);
                list.Add(method);
            }
        }

        private static void CacheProperties(Type type)
        {
            if (!propertyCache.ContainsKey(type))
            {
                // GetProperties() yields public instance and static properties, indexers included.
                foreach (PropertyInfo propertyInfo in type.GetProperties())
                {
                    CacheProperty(type, propertyInfo);
                }
            }
        }

        private static void CacheProperty(Type type, PropertyInfo pi)
        {
            if (propertyCache.ContainsKey(type))
            {
                if (!propertyCache[type].Contains(pi))
                {
                    propertyCache[type].Add(pi);
                }
            }
            else
            {
                List<PropertyInfo> list = new List<PropertyInfo>();
                propertyCache.Add(type, list);
                list.Add(pi);
            }
        }

        private static EventInfo GetEventFromCache(Type type, string eventName)
        {
            if (eventCache.ContainsKey(type))
            {
                foreach (EventInfo eventInfo in eventCache[type])
                {
                    // The name must match exactly and is case-sensitive; the first event with that
                    // name is returned.
                    if (eventInfo.Name.Equals(eventName))
                    {
                        return eventInfo;
                    }
                }
            }
            return null;
        }

        private static MethodInfo GetMethodFromCache(Type type, string methodName, object[] parameters)
        {
            if (methodCache.ContainsKey(type))
            {
                foreach (MethodInfo methodInfo in methodCache[type])
                {
                    // Both the name and the argument types must fit; the first method passing both
                    // tests wins.
                    if (methodInfo.Name.Equals(methodName) && ValidateParameter(methodInfo, parameters))
                    {
                        return methodInfo;
                    }
                }
            }
            return null;
        }

        private static PropertyInfo GetPropertyFromCache(Type type, string propertyName)
        {
            if (propertyCache.ContainsKey(type))
            {
                foreach (PropertyInfo propertyInfo in propertyCache[type])
                {
                    if (propertyInfo.Name.Equals(propertyName))
                    {
                        return propertyInfo;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Accepts a method when the argument count equals the parameter count and each non-null
        /// argument is the parameter's type, a subclass of it, or implements an interface with the
        /// same simple name. For args ("a", 5) against (string, object), string equals string and
        /// Int32 passes through IsSubclassOf(object), so the method is accepted.
        /// </summary>
        private static bool ValidateParameter(MethodInfo method, object[] parameters)
        {
            ParameterInfo[] parameterInfos = method.GetParameters();
            // A method with no parameters matches a null or empty argument array.
            if ((parameterInfos == null || parameterInfos.Length == 0) && (parameters == null || parameters.Length == 0))
            {
                return true;
            }
            // A null argument array against a method that has parameters is rejected here.
            if ((parameterInfos == null && parameters != null) || (parameterInfos != null && parameters == null))
            {
                return false;
            }
            if (parameterInfos.Length != parameters.Length)
            {
                return false;
            }
            for (int i = 0; i < parameterInfos.Length; i++)
            {
                object parameter = parameters[i];
                if (parameter == null)
                {
                    // A null argument fits any parameter, because it has no runtime type to
                    // compare.
                    continue;
                }
                Type parameterType = parameter.GetType();
                Type expectedType = parameterInfos[i].ParameterType;
                // No numeric widening is applied, so an Int32 argument for an Int64 parameter is
                // rejected. The interface test goes by name through GetInterface, so a same-named
                // interface from another namespace also passes.
                if (parameterType != expectedType && !parameterType.IsSubclassOf(expectedType) && parameterType.GetInterface(expectedType.Name) == null)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
