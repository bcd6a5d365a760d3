/*
 * Tracks which option buttons belong to which group box and keeps each group's buttons chained
 * through their next-button ids. Add queues buttons as pending or deferred, and the queues are
 * resolved lazily by RegroupAll. RegroupAll first follows the chains read from the buttons, then
 * places the rest by whether a group box's anchor contains the button's anchor. Group 0 has no
 * leader and collects buttons that fit no box. Find, UpdateGroupValues and LinkToCell regroup
 * before using the groupsById map, so queued buttons are placed first; UpdateGroupValues then
 * checks buttons from each group's linked cell value.
 */
using System;
using System.Collections.Generic;
using FlexCel.Core;
using Support;

namespace XlsRecords
{
	/// <summary>
	/// Because Members is a reference, copies of this struct stored in groups and groupsById share
	/// one member list, so adding through either copy updates both.
	/// </summary>
	internal struct RadioGroup
	{
		public ObjectRecord2 Leader;
        public List<ObjectRecord2> Members;

		public RadioGroup(ObjectRecord2 aGroupbox)
		{
			Leader = aGroupbox;
            Members = new List<ObjectRecord2>();
		}
	}

    /// <summary>
    /// Controls all Grouping relationships and its related radiobuttons. 
    /// </summary>
    internal class RadioGroupManager
    {
        /// <summary>
        /// Maps a button's object id to the group that holds it; only placed buttons appear here.
        /// </summary>
        private Dictionary<int, RadioGroup> groupsById;

        private List<RadioGroup> groups;

        private List<ObjectRecord2> pendingButtons;
        /// <summary>
        /// Buttons added with aDefer set, and the members of removed group boxes, wait here until
        /// RegroupAll force-places them.
        /// </summary>
        private List<ObjectRecord2> deferredButtons;


        public RadioGroupManager()
            : base()
        {
            groupsById = new Dictionary<int, RadioGroup>();
            groups = new List<RadioGroup>();
            // Index 0 is a leaderless group for buttons outside any group box. The removal loops
            // stop at index 1, so this group is never dropped.
            groups.Add(new RadioGroup(null));
            pendingButtons = new List<ObjectRecord2>();
            deferredButtons = new List<ObjectRecord2>();
        }

        internal void Remove(ObjectRecord2 aValue)
        {
            DrawingObjectInfo md = aValue.ClientData as DrawingObjectInfo;
            if (md == null) return;

            TObjectType t = md.GetObjType();
            switch (t)
            {
                case TObjectType.GroupBox:
                    // Walks from the end so the first match found is the most recently added box
                    // with this leader.
                    for (int i = groups.Count - 1; i >= 1; i--)
                    {
                        if (groups[i].Leader == aValue)
                        {
                            for (int j = 0; j < groups[i].Members.Count; j++)
                            {
                                groupsById.Remove(groups[i].Members[j].ReadObjectId());
                                // The former members are queued for placement again, so the next
                                // RegroupAll can put them into another box that contains them or
                                // into group 0.
                                deferredButtons.Add(groups[i].Members[j]);
                            }
                            groups.RemoveAt(i);
                            return;
                        }
                    }
                    break;
                // A button may sit in one of the two queues or in a group, so it is looked up in
                // that order and removed from the first place it is found.
                case TObjectType.OptionButton:
                    for (int i = pendingButtons.Count - 1; i >= 0; i--)
                    {
                        if (pendingButtons[i] == aValue)
                        {
                            pendingButtons.RemoveAt(i);
                            return;
                        }
                    }

                    for (int i = deferredButtons.Count - 1; i >= 0; i--)
                    {
                        if (deferredButtons[i] == aValue)
                        {
                            deferredButtons.RemoveAt(i);
                            return;
                        }
                    }

                    RadioGroup b0;
                    if (groupsById.TryGetValue(aValue.ReadObjectId(), out b0))
                    {
                        // The map entry is dropped as soon as the id is found, even if the button
                        // turns out not to be in that group's member list.
                        groupsById.Remove(aValue.ReadObjectId());

                        for (int i = b0.Members.Count - 1; i >= 0; i--)
                        {
                            if (b0.Members[i] == aValue)
                            {
                                b0.Members.RemoveAt(i);
                                return;
                            }
                        }
                    }

                    break;
            }
        }


        /// <summary>
        /// Objects of any type other than group box or option button are ignored.
        /// </summary>
        internal void Add(ObjectRecord2 aValue, bool aDefer)
        {
            TObjectType t = (aValue.ClientData as DrawingObjectInfo).GetObjType();
            switch (t)
            {
                  case TObjectType.GroupBox:
                    RadioGroup g = new RadioGroup(aValue);
                    groups.Add(g);
                    break;

                  case TObjectType.OptionButton:
                      List<ObjectRecord2> s = aDefer? deferredButtons : pendingButtons;
                      s.Add(aValue);
                    break;
            }
        }

        /// <summary>
        /// Some controls could be added without groupboxes, so we need to delay its addition in case a groupbox is added after its creation.
        /// </summary>
        internal void RegroupAll(IRowColSize aSize)
        {
            // The order matters. Chains read from the buttons are honoured before any button is
            // placed by position; pending buttons are then placed before deferred ones, and both
            // queues end empty.
            LinkUnlinkedButtons(aSize);
            ForceAddButtons(pendingButtons, aSize);
            ForceAddButtons(deferredButtons, aSize);
        }

        /// <summary>
        /// Every button is placed, in list order; the forced add always succeeds, at worst into
        /// group 0.
        /// </summary>
        private void ForceAddButtons(List<ObjectRecord2> aOptionButtons, IRowColSize aSize)
        {
            for (int i = 0; i < aOptionButtons.Count; i++)
            {
                ObjectRecord2 b = aOptionButtons[i];

                TryAddToGroupBox(b, true, aSize);
            }
            aOptionButtons.Clear();
        }

        /// <summary>
        /// Tries to add any unlinked control by overlaying position
        /// </summary>
        private void LinkUnlinkedButtons(IRowColSize aSize)
        {
            // Indexes each pending button that is not first in its chain by its object id.
            // Duplicate ids make Dictionary.Add throw.
            Dictionary<int, ObjectRecord2> object2Nxt = new Dictionary<int, ObjectRecord2>();

            //Adds unlinked ones
            for (int i = pendingButtons.Count - 1; i >= 0; i--)
            {
                ObjectRecord2 b = pendingButtons[i];

                // A first button is placed only into an empty group whose box contains it; if none
                // fits, it stays pending for the forced pass.
                if (b.IsFirstButton())
                {
                    if (TryAddToGroupBox(b, false, aSize))
                        pendingButtons.RemoveAt(i);
                }
                else
                {
                    object2Nxt.Add(b.ReadObjectId(), b);
                }
            }

            //Adds forgotten ones.
            for (int i = 0; i < groups.Count; i++)
            {
                // A group with exactly one member, such as a first button just placed, has its
                // chain followed to pull in the indexed buttons.
                if (groups[i].Members.Count == 1)
                {
                    ObjectRecord2 c = groups[i].Members[0];
                    while (true)
                    {
                        int next = c.GetNextButtonId();
                        // The chain stops at a next id of 0 or at an id that is not among the
                        // pending non-first buttons.
                        if (next == 0 || !object2Nxt.TryGetValue(next, out c)) break;

                        // Taking the entry out of the index means no button is added twice, even
                        // when the chain loops back to a button it has already visited.
                        object2Nxt.Remove(next);
                        pendingButtons.Remove(c);

                        groups[i].Members.Add(c);
                        groupsById[next] = groups[i];
                    }
                }

            }
        }
        /// <summary>
        /// Returns true after placing the button. The first group box in list order whose anchor
        /// contains the button's anchor wins, and group 0 is the fallback. Without forcing, only
        /// empty groups are considered. Example: unforced, with no empty box containing the button
        /// and group 0 already holding a member, the method returns false.
        /// </summary>
        private bool TryAddToGroupBox(ObjectRecord2 aPicture, bool aForceAdd, IRowColSize aSize)
        {
            EscherReader shape = aPicture.GetParentContainer().GetChild<EscherReader>();
            TClientAnchor b1 = ShapeAnchors.GetAnchor(shape, aSize);

            for (int i = 1; i < groups.Count; i++)
            {
                EscherReader n1 = groups[i].Leader.GetParentContainer().GetChild<EscherReader>();
                TClientAnchor box1 = ShapeAnchors.GetAnchor(n1, aSize);

                if (aForceAdd || groups[i].Members.Count == 0)
                {
                    if (box1.Contains(b1))
                    {
                        AddRadioButton(aPicture, i);
                        return true;
                    }
                }
            }

            if (aForceAdd || groups[0].Members.Count == 0)
            {
                AddRadioButton(aPicture, 0);
                return true;
            }

            return false;
        }


        private void AddRadioButton(ObjectRecord2 aPicture, int aGroupBox)
        {
            // Only the first member of a group is marked as the first button.
            aPicture.SetFirstButton(groups[aGroupBox].Members.Count == 0);
            if (groups[aGroupBox].Members.Count > 0)
            {
                (groups[aGroupBox].Members[groups[aGroupBox].Members.Count - 1]).SetNextButtonId(aPicture.ReadObjectId());
                (aPicture.ClientData as DrawingObjectInfo).CopyFormulaFrom(CellFormatKind.ftRbo, groups[aGroupBox].Members[0].ClientData as DrawingObjectInfo);
            }

            groups[aGroupBox].Members.Add(aPicture);

            // The chain is closed back to the first member. With a single member, the button
            // points to itself.
            aPicture.SetNextButtonId(groups[aGroupBox].Members[0].ReadObjectId());
            groupsById[aPicture.ReadObjectId()] = groups[aGroupBox];
        }

		/// <summary>
		/// Retrieves the option buttons grouped with the one in the cell.
		/// </summary>
		/// <returns>true if the group is found.</returns>
		internal bool Find(RowShapeContainer aCell, out List<ObjectRecord2> oOptButtonList, IRowColSize aSize)
		{
		    oOptButtonList = null;
			if (aCell == null) return false;

			ObjectRecord2 Picture = aCell.GetChild<ObjectRecord2>();
			if (Picture == null) return false;

			// Regrouping first means queued buttons can be found.
			RegroupAll(aSize);

			RadioGroup gb;
		    if (!groupsById.TryGetValue(Picture.ReadObjectId(), out gb)) return false;

			// The group's live member list is returned, not a copy.
			oOptButtonList = gb.Members;

		    return true;
		}

		internal void UpdateGroupValues(ExcelFile aWorkbook, int aSourceSheetIndex)
		{
			RegroupAll(aWorkbook);
			for (int i = 0; i < groups.Count; i++)
			{
				if (groups[i].Members.Count > 0)
				{
					// Each group reads its value from the cell linked to its first member.
					DrawingObjectInfo md = groups[i].Members[0].ClientData as DrawingObjectInfo;
					if (md == null) continue;

					TCellAddress cl1 = md.GetLinkedCell(aWorkbook);
					if (cl1 == null) continue;

					UpdateGroupValue(aWorkbook, aSourceSheetIndex, i, cl1);
				}
			}
		}

		private void UpdateGroupValue(ExcelFile aXlsFile, int aSourceSheetIndex, int aGroupBox, TCellAddress aCellRef)
		{
			// The default index is one above aSourceSheetIndex. When the reference names a sheet,
			// that sheet is looked up instead, and a result of 0 or less leaves the buttons
			// unchanged.
			int ci = aSourceSheetIndex + 1 ;
			if (!string.IsNullOrEmpty(aCellRef.Sheet))
				ci = aXlsFile.GetSheetIndex(aCellRef.Sheet, false);

			if (ci > 0)
			{
				int dummy= 1;
				object Value = aXlsFile.GetCellValue(ci, aCellRef.Row, aCellRef.Col, ref dummy);
				// An empty cell clears every button, because index 0 matches no member.
				if (Value == null)
				{
					SelectButton(aGroupBox, 0);
				}
				else if (Value is TFlxFormulaErrorValue)
				{
					// Only #N/A clears the group; any other error value leaves the buttons as they
					// are.
					if ((TFlxFormulaErrorValue)Value == TFlxFormulaErrorValue.ErrNA)
						SelectButton(aGroupBox, 0);
				}
				else
				{
					double d;
					if (FormulaNode.TryConvertToDouble(Value, out d))
					{
						// Values at or below 0, or at or above int.MaxValue, clear the group.
						// Values that cannot be converted to a number change nothing.
						if (d <= 0 || d >= int.MaxValue)
						{
							SelectButton(aGroupBox, 0);
						}
						else
						{
                            // Fractions are truncated. Example: 2.7 becomes 2, which checks the
                            // second member; 5 in a three-button group checks none.
                            int i = (int)d;
							SelectButton(aGroupBox, i);
						}
					}
				}
			}
		}

		/// <summary>
		/// aSelIndex is 1-based. The member at position aSelIndex-1 is checked and all the others
		/// are unchecked.
		/// </summary>
		private void SelectButton(int aGroupBox, int aSelIndex)

		{
			for (int j = 0; j < groups[aGroupBox].Members.Count; ++j)
			{
				(groups[aGroupBox].Members[j].ClientData as DrawingObjectInfo).SetCheckboxState(j + 1 == aSelIndex? TCheckboxState.Checked: TCheckboxState.Unchecked);
			}

		}

		/// <summary>
		/// Links the option button, or the first button of its group, to a cell.
		/// </summary>
		internal void LinkToCell(ExcelFile aWorkbook, ObjectRecord2 aObject, TCellAddress aLinkedCell, ParsedTokens aFormula, bool aDefer)
		{
            // When deferred, the grouping is not refreshed, so a button still sitting in a queue
            // is linked on its own.
            if (!aDefer)
            {
                RegroupAll(aWorkbook);
            }

			RadioGroup gb;
		    // A grouped button's link is stored on the group's first member; an ungrouped one
		    // stores it on itself.
		    if (!groupsById.TryGetValue(aObject.ReadObjectId(), out gb))
		    {
                (aObject.ClientData as DrawingObjectInfo).SetLinkedCell(aWorkbook, aLinkedCell, aFormula);
                return;
            }

            (gb.Members[0].ClientData as DrawingObjectInfo).SetLinkedCell(aWorkbook, aLinkedCell, aFormula);
		}
	}
}
