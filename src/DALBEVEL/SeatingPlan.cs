/*
 * Assigns players and robots to seats 0 to 3 for a match, and reports each placement, update and
 * removal through its three callbacks. Initialise subscribes to matchmaking and party events and
 * resets the seating, while Terminate removes only the party handlers. Seats are handed out from a
 * stack of free seat numbers. Two dictionaries map each occupied seat number to a human's public
 * ID or to a robot's name. Seat 1 is kept for the local player when they play a thief, and it
 * enters the free stack only when the local player is the sniper. Only personas with the Thief
 * role are ever given a seat.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DALBEVEL
{
    public class SeatingPlan
    {
        public System.Action<MatchPersona, int> OnPersonaAdded { get; set; }
        public System.Action<MatchPersona, int> OnPersonaUpdated { get; set; }
        public System.Action<int> OnPersonaRemoved { get; set; }

        /// <summary>
        /// Returned by every lookup or allocation that finds or gets no seat, and passed on to the
        /// callbacks in that case.
        /// </summary>
        public const int NoSeatAvailable = -1;
        private const int LocalPlayerSeat = 1;

        /// <summary>
        /// Free seats, popped last-pushed first; ClearSeating fills it and VacateSeatByID returns
        /// seats to it, except seat 1.
        /// </summary>
        private readonly Stack<int> _freeSeats = new Stack<int>(3);
        /// <summary>
        /// Maps seat number to public ID for humans, including the local player in seat 1; robots
        /// are kept by name in _seatedRobots.
        /// </summary>
        private readonly Dictionary<int, string> _seatedHumans = new Dictionary<int, string>();
        private readonly Dictionary<int, string> _seatedRobots = new Dictionary<int, string>();

        public SeatingPlan()
        {
        }

        public void Initialise(Matchmaking matchmaking)
        {
            matchmaking.OnPersonaAdded += OnMatchPersonaAdded;
            matchmaking.OnMMFinalPersonaListReceived += FinaliseSeating;

            Party party = PlayerProfile.instance.Party;
            party.OnMemberJoined += OnMemberJoined;
            party.OnMemberLeft += OnMemberLeft;

            // Resets as if the local player were not the sniper, so seat 1 stays out of the free
            // stack.
            ClearSeating(false);
        }

        public void Terminate()
        {
            if (null != PlayerProfile.instance)
            {
                Party party = PlayerProfile.instance.Party;

                if (null != party)
                {
                    party.OnMemberJoined -= OnMemberJoined;
                    party.OnMemberLeft -= OnMemberLeft;
                }
            }
        }

        private void OnJoinParty(MatchPersona persona)
        {
            // A human who already holds a seat keeps it and is reported again as added; a new one
            // gets a seat from AllocateSeat, and the index passed on is NoSeatAvailable if none
            // was free.
            if (!persona.ai)
            {
                int index = FindHumanSeat(persona.publicID);

                if (NoSeatAvailable == index)
                {
                    index = AllocateSeat(persona);
                }

                if (null != OnPersonaAdded)
                {
                    OnPersonaAdded(persona, index);
                }
            }
            else
            {
                Brameren.Debug.LogError("OnJoinParty is only for humans");
            }
        }

        private void OnMemberJoined(string uid, Dictionary<string, string> userData)
        {
            Party party = PlayerProfile.instance.Party;

            if (null != party)
            {
                MatchPersona persona = new MatchPersona();

                persona.Read(userData);
                // AllocateSeat seats only Thief-role personas, so without this a party member
                // would get no seat.
                persona.role = GameRole.Thief;	// enforce front row

                OnJoinParty(persona);
            }
        }

        private void OnMemberLeft(string id)
        {
            Party party = PlayerProfile.instance.Party;

            if (null != party)
            {
                int seat = FindHumanSeat(id);

                // Only members who held a seat raise OnPersonaRemoved, and it carries the seat
                // number they had.
                if (NoSeatAvailable != seat)
                {
                    VacateSeatByID(id);

                    if (null != OnPersonaRemoved)
                    {
                        OnPersonaRemoved(seat);
                    }
                }

            }
        }

        public void ClearSeating(bool localSniper)
        {
            // With localSniper false the stack holds 0, 3, 2 from the top; with true it holds 0,
            // 1, 3, 2. The first persona placed gets seat 0, and seat 1 is handed out second only
            // when the local player is the sniper.
            _seatedHumans.Clear();
            _seatedRobots.Clear();
            _freeSeats.Clear();
            _freeSeats.Push(2);
            _freeSeats.Push(3);

            if (localSniper)
            {
                _freeSeats.Push(1);
            }

            _freeSeats.Push(0);
        }

        private void OnMatchPersonaAdded(MatchPersona persona)
        {
            // Robots skip the human lookup and go straight to AllocateSeat, which reuses an
            // existing robot seat with the same name; a human who is already seated is reported as
            // updated rather than added.
            int seat = persona.ai ? NoSeatAvailable : FindHumanSeat(persona.publicID);

            if (NoSeatAvailable != seat)
            {
                if (null != OnPersonaUpdated)
                {
                    OnPersonaUpdated(persona, seat);
                }
            }
            else
            {
                seat = AllocateSeat(persona);

                // Non-Thief personas also get NoSeatAvailable from AllocateSeat, but they take the
                // else branch and are reported as added with seat NoSeatAvailable.
                if ((NoSeatAvailable == seat) && (persona.role == GameRole.Thief))
                {
                    // this case only happens for the sniper since they connect before the thieves are updated
                    Brameren.Debug.LogError("OnMatchPersonaAdded: failed to allocate seat");
                }
                else
                {
                    if (null != OnPersonaAdded)
                    {
                        OnPersonaAdded(persona, seat);
                    }
                }
            }
        }

        private void FinaliseSeating(MatchPersona[] personas)
        {
            // cull any that are missing
            List<string> missing = new List<string>(4);

            // Missing IDs are collected first and vacated afterwards, because removing entries
            // from _seatedHumans while enumerating it would throw.
            foreach (KeyValuePair<int, string> kvp in _seatedHumans)
            {
                // since this runs when each arrives, only humans could be missing 
                if (0 > System.Array.FindIndex(personas, p => { return (p.publicID == kvp.Value); }))
                {
                    missing.Add(kvp.Value);
                }
            }

            for (int n = 0, end = missing.Count; n < end; n++)
            {
                int index = VacateSeatByID(missing[n]);

                if (null != OnPersonaRemoved)
                {
                    OnPersonaRemoved(index);
                }
            }
        }

        /// <summary>
        /// Returns the top free seat; when the stack is empty it logs and returns NoSeatAvailable.
        /// </summary>
        private int CheckedPop()
        {
            int index = NoSeatAvailable;

            if (0 < _freeSeats.Count)
            {
                index = _freeSeats.Pop();
            }
            else
            {
                Brameren.Debug.LogError("☠ No seating available.");
            }

            return index;
        }

        private int AllocateSeat(MatchPersona persona)
        {
            int seat = NoSeatAvailable;

            // Any role other than Thief returns NoSeatAvailable without touching the stack.
            if (persona.role == GameRole.Thief)
            {
                string id = PlayerProfile.instance.publicID;

                // The local human takes seat 1 without popping, since seat 1 is in the stack only
                // when the local player is the sniper; a repeated call returns seat 1 again
                // without adding a second entry.
                if((id == persona.publicID) && !persona.ai)
                {
                    if (!_seatedHumans.ContainsKey(LocalPlayerSeat))
                    {
                        _seatedHumans.Add(LocalPlayerSeat, persona.publicID);
                    }

                    seat = LocalPlayerSeat;
                }
                else if (persona.ai)
                {
                    // A robot already seated under the same name keeps its seat. Otherwise it pops
                    // a free one, and the dictionary entry is added only when the pop succeeded.
                    seat = FindRobotSeat(persona.name);

                    if (NoSeatAvailable == seat)
                    {
                        seat = CheckedPop();

                        if (seat != NoSeatAvailable)
                        {
                            _seatedRobots.Add(seat, persona.name);
                        }
                    }
                }
                else
                {
                    // Same reuse-then-pop rule as for robots, keyed by public ID.
                    seat = FindHumanSeat(persona.publicID);

                    if (NoSeatAvailable == seat)
                    {
                        seat = CheckedPop();

                        if (seat != NoSeatAvailable)
                        {
                            _seatedHumans.Add(seat, persona.publicID);
                        }
                    }
                }
            }

            return seat;
        }

        /// <summary>
        /// Linear scan of the occupied human seats; returns the first seat whose ID matches, or
        /// NoSeatAvailable.
        /// </summary>
        public int FindHumanSeat(string id)
        {
            int seat = NoSeatAvailable;

            foreach (KeyValuePair<int, string> kvp in _seatedHumans)
            {
                if (kvp.Value == id )
                {
                    seat = kvp.Key;
                    break;
                }
            }

            return seat;
        }

        private int FindRobotSeat(string id)
        {
            int seat = NoSeatAvailable;

            foreach (KeyValuePair<int, string> kvp in _seatedRobots)
            {
                if (kvp.Value == id)
                {
                    seat = kvp.Key;
                    break;
                }
            }

            return seat;
        }

        /// <summary>
        /// Frees the human's seat and returns its number, or logs and returns NoSeatAvailable if
        /// the ID holds no seat. Example: vacating seat 3 pushes 3, so the next allocation hands
        /// out 3 before any other free seat. Vacating seat 1 leaves it out of the stack, so it
        /// stays kept for the local player.
        /// </summary>
        private int VacateSeatByID(string id)
        {
            int seat = NoSeatAvailable;

            foreach (KeyValuePair<int, string> kvp in _seatedHumans)
            {
                if (kvp.Value == id)
                {
                    seat = kvp.Key;
                    break;
                }
            }

            if (NoSeatAvailable != seat)
            {
                _seatedHumans.Remove(seat);

                if (LocalPlayerSeat != seat)
                {
                    _freeSeats.Push(seat);
                }
            }
            else
            {
                Brameren.Debug.LogErrorf("{0} attempted to vacate seat, but does not have one", id);
            }

            return seat;
        }
    }
}
