namespace Jalvaro.UI
{
    /// <summary>
    /// Zero value, so default(PopupFlags) is None.
    /// </summary>
    public enum PopupFlags
    {
        /// <summary>
        /// 没有特别选项
        /// </summary>
        None = 0,
    }
    /// <summary>
    /// Values are implicit, so reordering members renumbers them.
    /// </summary>
    public enum UIControlGroupEvent
    {
        /// <summary>
        /// 内容发生改变(改变时会同时进入隐藏状态)
        /// </summary>
        LayoutChanged,
        /// <summary>
        /// 隐藏
        /// </summary>
        GroupHide,
        /// <summary>
        /// 显示
        /// </summary>
        GroupShow,
        Edit,
        Start,
        Stop,
        Activated,
        Deactivated,
        ResolutionChange,

        LayoutChange = LayoutChanged,
        Hide = GroupHide,
        Show = GroupShow,
    }

}
