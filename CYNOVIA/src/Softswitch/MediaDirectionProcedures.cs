/*
 * Helpers that map between media directions: reversing one, converting from TermDirection, and
 * checking whether a new connection fits a point.
 */
using System;
using CYNOVIA.KernelAbstractionLayer;

namespace CYNOVIA.Softswitch
{
    static class MediaDirectionProcedures
    {
        /// <summary>
        /// Swaps the one-way directions, leaves Both and None unchanged, and throws on any other
        /// value.
        /// </summary>
        public static MediaDirection GetOppositeDirection(MediaDirection direction)
        {
            switch (direction)
            {
                case MediaDirection.Both:
                    return MediaDirection.Both;
                case MediaDirection.None:
                    return MediaDirection.None;
                case MediaDirection.ReceiveOnly:
                    return MediaDirection.SendOnly;
                case MediaDirection.SendOnly:
                    return MediaDirection.ReceiveOnly;
                default:
                    throw new ArgumentException();
            }
        }

        /// <summary>
        /// input maps to ReceiveOnly and output to SendOnly; unknown values throw
        /// ArgumentException.
        /// </summary>
        public static MediaDirection Convert(TermDirection direction)
        {
            switch (direction)
            {
                case TermDirection.both:
                    return MediaDirection.Both;
                case TermDirection.input:
                    return MediaDirection.ReceiveOnly;
                case TermDirection.output:
                    return MediaDirection.SendOnly;
                case TermDirection.neither:
                    return MediaDirection.None;
                default:
                    throw new ArgumentException();
            }
        }

        /// <summary>
        /// Both accepts any new direction, a one-way point accepts only the same direction, and
        /// None or anything else accepts nothing. For example, SendOnly with a new ReceiveOnly
        /// connection gives false.
        /// </summary>
        public static bool IsAppropriate(MediaDirection connectedPointDirection, MediaDirection newConnectionDirection)
        {
            switch (connectedPointDirection)
            {
                case MediaDirection.Both:
                    return true;
                case MediaDirection.ReceiveOnly:
                    return newConnectionDirection == MediaDirection.ReceiveOnly;
                case MediaDirection.SendOnly:
                    return newConnectionDirection == MediaDirection.SendOnly;
                default:
                    return false;
            }
        }
    }
}
