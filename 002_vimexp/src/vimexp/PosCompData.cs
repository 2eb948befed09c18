// New in the build: written from its caller (vPos_component.flags).
namespace vimexp
{
    /// <summary>
    /// Data of a position component; Flags are the bits a position can carry.
    /// </summary>
    public class PosCompData
    {
        [System.Flags]
        public enum Flags
        {
            None = 0
        }
    }
}
