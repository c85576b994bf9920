/*
 * Splits a text body into consecutive segments and gives each one a djb2-style hash, keeping the
 * spans and the hashes in parallel arrays of equal length. A cut is made after a run of line
 * breaks ends, after MaxAllowedBytes characters, or at the nearest CheckedPanel boundary from
 * getMaxPanelLength. FindPanel binary-searches the spans by character position. The splitting
 * constructor then maps each CheckedPanel to the indices of the whole segments it covers.
 */
using System;
using System.Text;
using System.Collections;

namespace Jalsanix{
   internal partial class UncheckedPanel{
 	/// <summary>
 	/// Builds from hash values alone; the panel count is their number.
 	/// </summary>
 	public UncheckedPanel(int[] offsetsArray){
		this.offsetsArray = offsetsArray;
		this.ajaxPanelsCount = offsetsArray.Length;
	}

	/// <summary>
	/// Returns the nearest position after panelIndex among every panel's endIndex and startIndex+1,
	/// or int.MaxValue if none; for panelIndex 0 and a panel spanning 5 to 9, endIndex gives 9,
	/// then startIndex+1 gives 6, so 6 wins.
	/// </summary>
	private static int getMaxPanelLength(System.Collections.Hashtable panelsTable, int panelIndex){
		int nearestDistance = int.MaxValue;
		int result = int.MaxValue;
		foreach(CheckedPanel panel in panelsTable.Values){
			int distance = panel.endIndex - panelIndex;
			if(distance <= 0)
				continue;
			if(distance < nearestDistance){
				nearestDistance = distance;
				result = panel.endIndex;
			}
			distance = panel.startIndex + 1 - panelIndex;
			if(distance > 0 && distance < nearestDistance){
				nearestDistance = distance;
				result = panel.startIndex + 1;
			}
		}
		return result;
	}
	
	public UncheckedPanel(System.Text.StringBuilder mainBody, System.Collections.Hashtable ajaxContents){
		body = mainBody;
		System.Collections.ArrayList offsetsArrayListTmp = new System.Collections.ArrayList();
		System.Collections.ArrayList pannelsArrayListTmp = new System.Collections.ArrayList();
		ajaxPanelsCount = 0;
		int bodyLength = mainBody.Length;
		int lastPanelStart = 0;
		int pos = 0;
		int matchCount = 0;
		int offsetsArrayHashCode = 5381;
		bool newLineBreak = false;
		bool matchResult = false;
		int panelMaxAllowedLenght = getMaxPanelLength(ajaxContents, 0);
		for(; pos < bodyLength; pos++){
			char c = mainBody[pos];
			// The cut happens at the first character after the line breaks, so "ab\r\ncd" yields
			// "ab\r\n" and then a segment beginning at 'c'.
			if(c == '\n' || c == '\r'){
				matchResult = true;
			}
			else if(matchResult){
				newLineBreak = true;
			}
			// Counting only characters in the current segment caps segments at MaxAllowedBytes;
			// reaching a boundary fetches the next one beyond pos.
			if(newLineBreak || matchCount >= MaxAllowedBytes || pos >= panelMaxAllowedLenght){
				InternalPanel panel = new InternalPanel();
				panel.start = lastPanelStart;
				panel.length = pos - lastPanelStart;
				pannelsArrayListTmp.Add(panel);
				offsetsArrayListTmp.Add(offsetsArrayHashCode);
				ajaxPanelsCount++;
				if(pos >= panelMaxAllowedLenght)
					panelMaxAllowedLenght = getMaxPanelLength(ajaxContents, pos);
				lastPanelStart = pos;
				offsetsArrayHashCode = 5381;
				newLineBreak = false;
				matchResult = false;
				matchCount = 0;
			}
			// The character at the cut is hashed after the reset, so it starts the new segment's
			// hash.
			offsetsArrayHashCode *= 33;
			offsetsArrayHashCode ^= c;
			matchCount++;
		}
		// Keeps trailing text; an empty body gives no segments.
		if( lastPanelStart < pos){
			InternalPanel lastPanel = new InternalPanel();
			lastPanel.start = lastPanelStart;
			lastPanel.length = pos - lastPanelStart;
			pannelsArrayListTmp.Add(lastPanel);
			offsetsArrayListTmp.Add(offsetsArrayHashCode);
			ajaxPanelsCount++;
		}
		offsetsArray = new int[ajaxPanelsCount];
		offsetsArrayListTmp.CopyTo(offsetsArray);

		internalPanelsArray = new InternalPanel[ajaxPanelsCount];
			pannelsArrayListTmp.CopyTo(internalPanelsArray);
	// Associates the AjaxPannels in our collection with their right positions.
foreach(CheckedPanel ajaxPanel in ajaxContents.Values){
			int result = FindPanel(ajaxPanel.startIndex);
			// begin is the segment after the one holding startIndex and end the one before the one
			// holding endIndex; if no segment lies between them, it throws.
			ajaxPanel.begin = result + 1;
			result = FindPanel(ajaxPanel.endIndex);
			ajaxPanel.end = result - 1;
				if(ajaxPanel.begin > ajaxPanel.end)
					throw new ApplicationException();
		}
	}
	
	public int[] OffsetsArray{
		get{ return offsetsArray; }
	}

	public int PanelCount{
		get{ return ajaxPanelsCount; }
	}
	
	public int FindPanel(int index){
		int result = Array.BinarySearch(internalPanelsArray, index, new LoadingPanel());
		return result;
	}
	
	public string GetPanelByIndex(int panelIndex){
		return body.ToString( internalPanelsArray[panelIndex].start, internalPanelsArray[panelIndex].length );
	}
	
	public IComparable GetOffset(int index){
		return offsetsArray[index];
	}

        private int[] offsetsArray;

private InternalPanel[] internalPanelsArray;

private int ajaxPanelsCount;
		private System.Text.StringBuilder body;
}
}
