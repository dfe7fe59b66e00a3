// Stand-in for HG.GeneralSerializer: serialized field name/value pairs as stored in an EntityStateConfiguration asset.
using System;

namespace HG.GeneralSerializer
{
    [Serializable]
    public struct SerializedValue
    {
        public string stringValue;
        public UnityEngine.Object objectValue;
    }

    [Serializable]
    public struct SerializedField
    {
        public string fieldName;
        public SerializedValue fieldValue;
    }

    [Serializable]
    public struct SerializedFieldCollection
    {
        public SerializedField[] serializedFields;
    }
}
