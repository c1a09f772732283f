namespace LibCynotro
{
    /// <summary>
    /// 端口实体类
    /// </summary>
    public class Port
    {
        /// <summary>
        /// Set only by the constructor, so a port's number is fixed for its lifetime.
        /// </summary>
        public int PortNumber { get; private set; }
        public bool HasFan { get; set; }
        /// <summary>
        /// 风扇转速
        /// </summary>
        public int Speed { get; set; }
        /// <summary>
        /// 风扇的模式
        /// </summary>
        public int PWM { get; set; }
        public bool IsMainboardPWM { get; set; }
        /// <summary>
        /// 扇开关
        /// </summary>
        public bool PWMState { get; set; }
        /// <summary>
        /// 风扇灯光参数
        /// </summary>
        public Light light { get; set; }
        /// <param name="portNum">端口号</param>
        public Port(int portNum) {
            //初始化端口号信息
            PortNumber = portNum;
            HasFan = false;
            light = new Light();
            PWM = 0;
            IsMainboardPWM = false;
            PWMState = false;
        }
    }
}
