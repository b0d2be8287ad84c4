/*
 * Empty serializable abstract base type with no members of its own.
 */
using System;

[Serializable]
public abstract class IData
{
}
