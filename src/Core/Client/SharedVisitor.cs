/*
 * Keeps this game's visitor state in step with teammates. OnTeammates accepts only newer sequenced
 * packets and OnRolled drops any loan; both then run Update. Update may lend or return the
 * teammate's Coming on the IVisitor, and sends a VisitorPacket only when the value it reports
 * flips. Reset clears the flags and both counters.
 */
using EnemySyncRevamped.Protocol;

namespace EnemySyncRevamped.Core.Client
{
    // Shares whether the visitor is coming between teammates. A teammate's Coming is lent to this
    // game while it can still matter, and handed back once they no longer have it. Only changes
    // are sent, ordered by sequence.
    public sealed class SharedVisitor
    {
        private readonly EnemySyncClient _client;
        private readonly IVisitor _visitor;

        // True while their Coming is lent to us, so it can be handed back when they have none.
        private bool _borrowed;
        // What the teammates told us they have. Sending it back would only bounce it around.
        private bool _teammateHasHim;
        // What we last told them, so Update sends a change and never says the same thing twice.
        private bool _told;
        /// <summary>
        /// Incremented before each send, so the first packet after Reset carries 1.
        /// </summary>
        private ushort _sentSeq;
        private ushort _heardSeq;

        public SharedVisitor(EnemySyncClient client, IVisitor visitor)
        {
            _client = client;
            _visitor = visitor;
        }

        public void Reset()
        {
            _borrowed = false;
            _teammateHasHim = false;
            _told = false;
            _sentSeq = 0;
            _heardSeq = 0;
        }

        // Whatever was lent ends here; this game's own Coming decides from now on.
        public void OnRolled()
        {
            _borrowed = false;
            Update();
        }

        /// <summary>
        /// The signed 16-bit difference keeps order across wrap-around: having heard 65535, a
        /// packet with 1 gives 2 and is taken; having heard 5, a packet with 3 gives -2 and is
        /// dropped, and so is a repeat of 5.
        /// </summary>
        public void OnTeammates(VisitorPacket packet)
        {
            // Ordered by sequence: an older packet arriving late must not undo a newer one.
            if ((short)(packet.Seq - _heardSeq) <= 0)
                return;
            _heardSeq = packet.Seq;

            _teammateHasHim = packet.Coming;
            Update();
        }

        public void Update()
        {
            if (!_client.Active)
                return;

            var possible = _visitor.Possible;

            // Loans are neither made nor returned while the visitor is in his room.
            if (possible && !_visitor.InHisRoom)
            {
                if (_teammateHasHim && !_visitor.Coming)
                {
                    // Borrow the teammate's Coming.
                    _visitor.Coming = true;
                    _borrowed = true;
                }
                else if (!_teammateHasHim && _borrowed && !_visitor.Started)
                {
                    // Hand it back while the visit has not started.
                    _visitor.Coming = false;
                    _borrowed = false;
                }
            }

            // A borrowed Coming is not reported outside his room, so the teammate's own state is
            // not echoed back. For example, borrowed, Coming and not started gives false, while a
            // started visit counts whenever Possible is true.
            var heHasHim = possible && (_visitor.Started || (_visitor.Coming && (!_borrowed || _visitor.InHisRoom)));

            if (heHasHim == _told)
                return;
            _told = heHasHim;

            _client.Host.Send(PacketId.Visitor, new VisitorPacket
            {
                Seq = ++_sentSeq,
                Coming = heHasHim,
            });
        }
    }
}
