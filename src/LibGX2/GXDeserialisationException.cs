/*
 * Message-less exception thrown when received packet data fails a size or format check.
 */
using System;

namespace LibGX2
{
    public class GXDeserialisationException : Exception
    {
        public GXDeserialisationException()
        { }
    }
}
