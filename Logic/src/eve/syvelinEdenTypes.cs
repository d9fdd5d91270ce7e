using System;

namespace eve
{
    //what the TCP clients send: any frame that hands out its raw buffer
    public interface syvelinIEdenFrame
    {
        byte[] GetBufferPtr();
        uint GetBufferSize();
    }

    //4-bit scope of a frame (byte 0, low nibble)
    public enum syvelinEFrameScope : byte
    {
        EFrame_Consult = 0,
        EFrame_Set = 1,
        EFrame_Set_Control = 2,
        EFrame_Response = 3,
        syvelinFrameScope_All = 0x0F,
    }

    //bus commands are parameter ids
    public enum syvelinEEveCommand : uint
    {
    }

    public enum syvelinEPriorityLevel
    {
        syvelinPriorityLevel_0,
        syvelinPriorityLevel_1,
    }

    public enum syvelinEError
    {
        Failed,
    }

    public class syvelinException : Exception
    {
        public syvelinEError error;

        public syvelinException(syvelinEError error, string msg) : base(msg)
        {
            this.error = error;
        }
    }
}
