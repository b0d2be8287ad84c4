// Stands in for the MidiParser package's MidiEventType: the kinds of event the game reads.
namespace MidiParser
{
    public enum MidiEventType
    {
        NoteOff,
        NoteOn,
        MetaEvent,
    }
}
