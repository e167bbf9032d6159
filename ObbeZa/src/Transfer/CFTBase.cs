namespace ObbeZa
{
    /// <summary>
    /// What every transfer set holds: the local root the items are taken from, the remote root
    /// they go to, and the kind of transfer.
    /// </summary>
    internal abstract class CFTBase
    {
        protected string m_strSource_parent_path = string.Empty;
        protected string m_strDest_parent_path = string.Empty;
        protected ft_type m_nCommandType;
    }
}
