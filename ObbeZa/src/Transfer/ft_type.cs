namespace ObbeZa
{
    /// <summary>The kind of transfer a CFTSubSet carries.</summary>
    public enum ft_type
    {
        RPC_FT_UPLOAD,
        RPC_FT_DRAG_AND_DROP_UPLOAD,
        RPC_FT_C_AND_P_UPLOAD
    }
}
