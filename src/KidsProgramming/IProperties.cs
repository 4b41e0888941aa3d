/*
 * A persistable store of settings keyed by strings. For each value type there is a SetProperty
 * overload and a GetProperty overload that takes a default of the same type. The type of the
 * default decides which overload runs: passing 0 calls the Int32 version and 0L calls the Int64
 * one. GetProperty with only a key takes no default and returns a string.
 */
using System;
using System.Collections;

namespace KidsProgramming
{
    public interface IProperties : IPersistable
    {
        void RemoveProperty(string Key);
        bool ContainsKey(string Key);
        void Clear();
        ICollection Keys { get; }
        ICollection Values { get; }
        string GetProperty(string Key);
        object GetProperty(string Key, object DefaultValue);
        char GetProperty(string Key, char DefaultValue);
        byte GetProperty(string Key, byte DefaultValue);
        Int16 GetProperty(string Key, Int16 DefaultValue);
        Int32 GetProperty(string Key, Int32 DefaultValue);
        Int64 GetProperty(string Key, Int64 DefaultValue);
        Decimal GetProperty(string Key, Decimal DefaultValue);
        double GetProperty(string Key, double DefaultValue);
        bool GetProperty(string Key, bool DefaultValue);
        string GetProperty(string Key, string DefaultValue);
        /// <summary>
        /// Takes and returns System.Enum, so any enum value fits, but the caller must cast the
        /// result back to its own enum type.
        /// </summary>
        System.Enum GetProperty(string Key, System.Enum DefaultValue);
        System.DateTime GetProperty(string Key, System.DateTime DefaultValue);

        void SetProperty(string Key, object PropertyValue);
        void SetProperty(string Key, char PropertyValue);
        void SetProperty(string Key, byte PropertyValue);
        void SetProperty(string Key, Int16 PropertyValue);
        void SetProperty(string Key, Int32 PropertyValue);
        void SetProperty(string Key, Int64 PropertyValue);
        void SetProperty(string Key, Decimal PropertyValue);
        void SetProperty(string Key, double PropertyValue);
        void SetProperty(string Key, bool PropertyValue);
        void SetProperty(string Key, string PropertyValue);
        void SetProperty(string Key, System.Enum PropertyValue);
        void SetProperty(string Key, System.DateTime PropertyValue);

    }
}
