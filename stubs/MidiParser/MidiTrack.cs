// Stands in for the MidiParser package's MidiTrack: the events of one track, in file order.
using System.Collections.Generic;

namespace MidiParser
{
    public class MidiTrack
    {
        public List<MidiEvent> MidiEvents { get; } = new List<MidiEvent>();
    }
}
