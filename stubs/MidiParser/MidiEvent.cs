// Stands in for the MidiParser package's MidiEvent: one event of a track.
namespace MidiParser
{
    public class MidiEvent
    {
        /// <summary>Ticks from the start of the track.</summary>
        public int Time;

        public MidiEventType MidiEventType;

        /// <summary>1 to 16 for NoteOn and NoteOff, as MIDI channels are numbered to users; 0 for meta events.</summary>
        public int Channel;

        /// <summary>The note number for NoteOn and NoteOff; the meta type (81 for a tempo change) for meta events.</summary>
        public int Arg1;

        /// <summary>The velocity for NoteOn and NoteOff; the tempo in beats per minute, rounded, for a tempo change.</summary>
        public int Arg2;

        public int Note => Arg1;
    }
}
