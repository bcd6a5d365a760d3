/*
 * Groups label placements by series and chart-options index. Construction files each chart-options
 * default label under (-1, options index) and each data-point label under (its series, -1).
 * GetLabelSeries resolves a series by its own group first, then by cloning the defaults for its
 * options into a new cached group.
 */
using FlexCel.Core;
using System.Collections.Generic;
using System.Drawing;

namespace App.Spreadsheets
{
	internal class LabelMap : Dictionary<LabelKey, LabelCollection>
	{
		internal LabelMap(TDataLabel[] labels, TChartOptions[] chartOptions)
		{
			for (int i = 0; i < chartOptions.Length; i++)
			{
				if (chartOptions[i].DefaultLabel != null)
				{
					// Marks the default as belonging to no particular point or series, so it is
					// filed under point key -1.
					chartOptions[i].DefaultLabel.DataPointIndex = -1;
					chartOptions[i].DefaultLabel.SeriesIndex = -1;
					AddLabel(-1, new LabelPlacement(RectangleF.Empty, chartOptions[i].DefaultLabel, 0.0), i);
				}
			}
			foreach (TDataLabel label in labels)
			{
				// Only labels linked to data points are grouped; DataLabelRenderer draws the
				// others on their own.
				if (label.LinkedTo == TLinkOption.DataLabel)
				{
					AddLabel(label.SeriesIndex, new LabelPlacement(RectangleF.Empty, label, 0.0), -1);
				}
			}
		}

		private void AddLabel(int seriesIndex, LabelPlacement placement, int optionsIndex)
		{
			LabelCollection labels = GetLabelSeries(seriesIndex, optionsIndex);
			if (labels == null)
			{
				labels = new LabelCollection();
				Add(new LabelKey(seriesIndex, optionsIndex), labels);
			}
			labels.Add(placement.DataLabel.DataPointIndex, placement);
		}

		internal LabelCollection GetLabelSeries(int seriesIndex, int optionsIndex)
		{
			// A series-specific group takes priority over the defaults.
			if (TryGetValue(new LabelKey(seriesIndex, -1), out var value))
			{
				return value;
			}
			if (TryGetValue(new LabelKey(-1, optionsIndex), out value))
			{
				if (value == null)
				{
					return null;
				}
				// The defaults are cloned for each series, so setting SeriesIndex leaves the
				// shared default label untouched. The copy is cached under (seriesIndex, -1), so
				// later calls return it from the first lookup.
				LabelCollection seriesLabels = new LabelCollection();
				foreach (int key in value.Keys)
				{
					LabelPlacement placement = (LabelPlacement)value[key].Clone();
					if (placement.DataLabel != null)
					{
						placement.DataLabel.SeriesIndex = seriesIndex;
					}
					seriesLabels.Add(key, placement);
				}
				value = seriesLabels;
				Add(new LabelKey(seriesIndex, -1), value);
				return value;
			}
			return null;
		}
	}
}
