namespace GraspCRM.Frame.Const
{
    // 窗体关闭的原因
    public enum FormCloseReason
    {
        // 普通关闭：结束程序
        None,

        // 跳转到下一个窗体：不结束程序
        FormJump
    }
}
