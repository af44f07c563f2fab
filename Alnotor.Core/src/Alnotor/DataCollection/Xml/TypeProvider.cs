using System;
using System.Collections.Generic;
using Alnotor.DataCollection.DataAccess;

namespace Alnotor.DataCollection.Xml
{
    /// <summary>
    /// Типы, известные сериализатору: по имени элемента XML находит тип и по типу даёт имя
    /// элемента (короткое, если оно однозначно возвращает тот же тип, иначе полное).
    /// </summary>
    public class TypeProvider
    {
        private readonly Dictionary<string, Type> byFullName = new Dictionary<string, Type>();
        private readonly Dictionary<string, Type> byShortName = new Dictionary<string, Type>();

        /// <summary>
        /// Зарегистрировать тип. Открытые обобщённые и вложенные служебные типы пропускаются.
        /// </summary>
        public void Add(Type type)
        {
            if (type == null || type.IsGenericTypeDefinition || type.FullName == null || type.Name.IndexOf('<') >= 0)
                return;
            byFullName[type.FullName] = type;
            if (!byShortName.ContainsKey(type.Name))
                byShortName.Add(type.Name, type);
        }

        /// <summary>
        /// Найти тип по имени элемента: полное имя, затем короткое в пространствах имён
        /// SerializationContext.TryOutNamespaces, затем среди зарегистрированных, затем в
        /// загруженных сборках. null, если тип не найден.
        /// </summary>
        public Type Resolve(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            Type type;
            if (byFullName.TryGetValue(name, out type))
                return type;
            foreach (string ns in SerializationContext.TryOutNamespaces)
            {
                if (byFullName.TryGetValue(ns + "." + name, out type))
                    return type;
            }
            if (byShortName.TryGetValue(name, out type))
                return type;

            type = FindLoaded(name);
            if (type == null)
            {
                foreach (string ns in SerializationContext.TryOutNamespaces)
                {
                    type = FindLoaded(ns + "." + name);
                    if (type != null)
                        break;
                }
            }
            if (type == null)
                type = FindLoaded("System." + name);
            if (type == null && name.IndexOf('.') < 0)
                type = FindLoadedByShortName(name);
            if (type != null)
                Add(type);
            return type;
        }

        /// <summary>
        /// Имя элемента XML для типа.
        /// </summary>
        public string GetName(Type type)
        {
            Add(type);
            if (Resolve(type.Name) == type)
                return type.Name;
            return type.FullName;
        }

        private static Type FindLoaded(string fullName)
        {
            Type type = Type.GetType(fullName, false);
            if (type != null)
                return type;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                type = asm.GetType(fullName, false);
                if (type != null)
                    return type;
            }
            return null;
        }

        private static Type FindLoadedByShortName(string name)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (asm.IsDynamic)
                    continue;
                Type[] types;
                try
                {
                    types = asm.GetExportedTypes();
                }
                catch
                {
                    continue;
                }
                foreach (Type t in types)
                {
                    if (t.Name == name && !t.IsGenericTypeDefinition)
                        return t;
                }
            }
            return null;
        }
    }
}
