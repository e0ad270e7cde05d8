// Stand-in for the Unity engine: the UnityEngine.Rendering enums and mesh-layout structs.
using System;
using UnityEngine;

namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1,
    }

    [Flags]
    public enum MeshUpdateFlags
    {
        Default = 0,
        DontValidateIndices = 1,
        /// <summary>
        /// DontRecalculateBounds is 4 in this stub, whereas Unity gives it 8 and gives 2 and 4 to
        /// flags that are not declared here. Values combined from these flags therefore differ from
        /// Unity's.
        /// </summary>
        DontRecalculateBounds = 4,
    }

    public enum LightProbeUsage
    {
        Off = 0,
    }

    public enum ReflectionProbeUsage
    {
        Off = 0,
    }

    public enum ShaderPropertyType
    {
        Float = 2,
        Range = 3,
    }

    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
    }

    public enum VertexAttribute
    {
        Position = 0,
        Normal = 1,
        Tangent = 2,
        Color = 3,
        TexCoord0 = 4,
    }

    public enum VertexAttributeFormat
    {
        Float32 = 0,
        Float16 = 1,
        UNorm8 = 2,
        SNorm8 = 3,
    }

    public struct VertexAttributeDescriptor
    {
        public VertexAttributeDescriptor(VertexAttribute attribute, VertexAttributeFormat format, int dimension, int stream = 0)
        {
            this.attribute = attribute;
            this.format = format;
            this.dimension = dimension;
            this.stream = stream;
        }

        public VertexAttribute attribute { get; set; }
        public VertexAttributeFormat format { get; set; }
        public int dimension { get; set; }
        public int stream { get; set; }
    }

    public struct SubMeshDescriptor
    {
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology)
        {
            this.indexStart = indexStart;
            this.indexCount = indexCount;
            this.topology = topology;
            baseVertex = 0;
            bounds = default;
            firstVertex = 0;
            vertexCount = 0;
        }

        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public MeshTopology topology { get; set; }
        public int baseVertex { get; set; }
        public Bounds bounds { get; set; }
        public int firstVertex { get; set; }
        public int vertexCount { get; set; }
    }
}
