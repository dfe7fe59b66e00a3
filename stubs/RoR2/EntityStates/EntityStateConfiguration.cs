// Stand-in for RoR2's EntityStateConfiguration: an asset holding the serialized static-field values of one state type.
using System;
using HG.GeneralSerializer;
using UnityEngine;

namespace RoR2
{
    public class EntityStateConfiguration : ScriptableObject
    {
        public Type targetType;
        public SerializedFieldCollection serializedFieldsCollection;
    }
}
