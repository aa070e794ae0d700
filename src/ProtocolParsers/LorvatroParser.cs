/*
 * A parser named "Obnodor" with no message definitions, so the inherited Parse returns an empty
 * list.
 */
namespace RalriVel.ProtocolParsers
{
    public class LorvatroParser : ProtocolParser
    {
        #region Constructors
        public LorvatroParser()
            : this(true, false)
        {
        }

        public LorvatroParser(bool enableDetails, bool enableVisual)
            : base(enableDetails, enableVisual)
        {
            Name = "Obnodor";
            InitProtocolMessageInfo();
        }
        #endregion

        public override void InitProtocolMessageInfo()
        {
            // This override is required because the base version throws, and the constructor calls
            // it.
            _protocolMessageDefs = new ProtocolMessageDefinition[0];
        }
    }
}
