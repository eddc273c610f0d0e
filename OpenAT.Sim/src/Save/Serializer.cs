/*
 * Byte-backed enums for the save serializer: Tag labels each stored value or a marker such as Ref
 * or Skip, and TypeKind sorts types into broader categories.
 */
namespace OpenAT.Sim.Save;

internal enum Tag : byte
{
    Null = 0,
    False = 1,
    True = 2,
    I8 = 3,
    U8 = 4,
    I16 = 5,
    U16 = 6,
    I32 = 7,
    U32 = 8,
    I64 = 9,
    U64 = 10,
    F32 = 11,
    F64 = 12,
    Char = 13,
    Decimal = 14,
    String = 15,
    Enum = 16,
    TypeValue = 17,
    DateTime = 18,
    Ref = 19,
    Root = 20,
    Content = 21,
    Skip = 22,
    Struct = 23,
    Object = 24,
    Array = 25,
    List = 26,
    Dictionary = 27,
    HashSet = 28,
    Queue = 29,
    Stack = 30
}

/// <summary>
/// The numbers differ from Tag; for example, String is 15 there and 2 here, so converting between
/// the two enums by value gives the wrong member.
/// </summary>
internal enum TypeKind : byte
{
    Unknown = 0,
    Primitive = 1,
    String = 2,
    Enum = 3,
    Object = 4,
    Struct = 5,
    Array = 6,
    List = 7,
    Dictionary = 8,
    HashSet = 9,
    Queue = 10,
    Stack = 11,
    Skip = 12,
    TypeValue = 13,
    DateTime = 14,
    Unsupported = 15
}
