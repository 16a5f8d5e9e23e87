/*
 * Allocates the working buffers for a cipher run up front from one CipherParameters object: a
 * shared fixed buffer and workspace, plus one BlockState per block holding that block's own input,
 * output, word, seed, digest and optional arrays. The array fields are readonly, so the references
 * never change after construction, though their contents can.
 */
namespace StateBuffers
{
    internal class CipherContext
    {
        internal readonly byte[] Workspace;
        internal readonly byte[] FixedBuffer;
        internal readonly BlockState[] Blocks;

        internal CipherContext(Parameters.CipherParameters parameters)
        {
            FixedBuffer = new byte[Parameters.CipherParameters.FixedBufferSize];
            // Two bytes per block, passed through RoundUpSize; for BlockCount 5 the request is 10
            // bytes before rounding.
            Workspace = new byte[Support.Utilities.RoundUpSize(parameters.BlockCount * 2)];
            Blocks = new BlockState[parameters.BlockCount];

            for (var index = 0; index < Blocks.Length; index++)
            {
                Blocks[index] = new BlockState(parameters);
            }
        }
        internal class BlockState
        {
            internal readonly byte[] InputBuffer;
            internal readonly byte[] OutputBuffer;
            internal readonly uint[] WordBuffer;
            internal readonly byte[] SeedBuffer;
            internal readonly byte[] DigestBuffer;
            internal readonly byte[] OptionalBuffer;

            internal BlockState(Parameters.CipherParameters parameters)
            {
                InputBuffer = new byte[parameters.BlockSize];
                OutputBuffer = new byte[parameters.BlockSize];
                WordBuffer = new uint[parameters.WordCount];
                SeedBuffer = new byte[parameters.SeedLength];
                DigestBuffer = new byte[parameters.DigestLength];

                // A zero or negative OptionalLength leaves OptionalBuffer null, so users must
                // check it before reading.
                if (parameters.OptionalLength > 0)
                {
                    OptionalBuffer = new byte[parameters.OptionalLength];
                }
                else
                {
                    OptionalBuffer = null;
                }
            }
        }
    }
}
