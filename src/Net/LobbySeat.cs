namespace DorraVel.Net
{
    /// <summary>
    /// 大厅席位状态：一行对应一个座位，供房间内标识玩家身份用。
    /// 开局前由服务端维护、每次变化（加入/离开/准备/换位）广播全量席位清单。
    /// </summary>
    public struct LobbySeat
    {
        public int Seat;     // 席位 0..4；0 是猫位，1-4 是鼠位
        public string Name;  // 昵称；空串代表无名字
        public bool Human;   // 是否真人占位（bot 填空位不算）
        public bool Ready;   // 是否已点准备（开局前用；开局后无意义）
        public bool Host;    // 是否房主
        /// <summary>
        /// Seat 0 is the cat seat, the one AllocSeat fills last.
        /// </summary>
        public bool IsCat => Seat == 0;
    }
}
