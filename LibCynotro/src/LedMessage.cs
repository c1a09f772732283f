/*
 * Pairs an LED command type with a progress value, defaulting to None and zero.
 */
namespace LibCynotro
{
    public class LedMessage
    {
        public float Progress = 0;
        public LedCmdType Type = LedCmdType.None;

        public LedMessage()
        {
            
        }

        public LedMessage(LedCmdType type)
        {
            Type = type;
        }
    }
}
