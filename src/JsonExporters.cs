using System;
using System.Reflection;

/// <summary>
/// A delegate type for exposing custom export methods.
/// </summary>
internal delegate void ExporterFunc(object obj, JsonWriter writer);

/// <summary>
/// A delegate type for exposing custom export methods.
/// </summary>
/// <typeparam name="T">the type for which to apply the corresponding formatting</typeparam>
/// <param name="obj"/>
/// <param name="writer"/>
public delegate void ExporterFunc<T>(T obj, JsonWriter writer);

/// <summary>
/// Converts a value read from JSON into the target type; the generic form below is the typed
/// version.
/// </summary>
internal delegate object ImporterFunc(object input);

public delegate TValue ImporterFunc<TJson, TValue>(TJson input);

public delegate IJsonWrapper WrapperFactory();

/// <summary>
/// Parser states used to check whether a token is allowed in the current array, object or property
/// position.
/// </summary>
internal enum Condition
{
    InArray,
    InObject,
    NotAProperty,
    Property,
    Value
}

/// <summary>
/// Reflected member used when mapping JSON; IsField tells whether Info is a field or a property,
/// and Type is its value type.
/// </summary>
internal struct PropertyMetadata
{
    public MemberInfo Info;
    public bool IsField;
    public Type Type;
}
