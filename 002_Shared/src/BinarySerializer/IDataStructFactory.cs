/*
 * Creates data structs by model index or by Type; GetIndexForModel returns int?, so a type may
 * have no index.
 */
using System;

namespace Shared.BinarySerializer
{
    public interface IDataStructFactory
    {
        bool SerialiseModelIndex();
        int? GetIndexForModel(Type modelType);
        object CreateDataStruct(int modelIndex);
        object CreateDataStruct(Type modelType);
    }
}
