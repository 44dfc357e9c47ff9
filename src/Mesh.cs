/*
 * Plain data holder for one model's buffer handles, vertex count and settings.
 */
namespace SpookySaver

{
    internal class Mesh

    {

        public uint Vao, Vbo, Ibo;

        public int Verts;

        public float Norm;

        public uint Base;

        public uint Rm;

        public bool Textured;

    }

}
