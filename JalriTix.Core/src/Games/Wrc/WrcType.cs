/*
 * Lists value types from Bool to FourCC, numbered from 0 in declared order.
 */
namespace JalriTix.Core.Games.Wrc;

public enum WrcType
{
    Bool,
    U8,
    I8,
    U16,
    I16,
    U32,
    I32,
    U64,
    I64,
    F32,
    F64,
    FourCC,
}
