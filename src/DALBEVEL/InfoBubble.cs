/*
 * Fills a fixed set of text rows from an array of strings, hiding any row whose string is empty
 * and every row past the end of the array, and upper-casing rows that use the _inUpperCase font.
 * Two dividers are then shown or hidden according to how many rows were filled.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace DALBEVEL
{
	public class InfoBubble : MonoBehaviour 
	{
		public Text[] _rows;
		public Font _inUpperCase;
		public GameObject divider1;
		public GameObject divider2;
		
		public void Initialise(string[] content)
		{
			// Empty strings still count toward count, even though their rows are hidden.
			int count = Mathf.Min(_rows.Length, content.Length);
			
			int i = 0;
			for (; i < count; i++)
			{
				string message = content[i];
				Text row = _rows[i];
				
				if (string.IsNullOrEmpty(message))
				{
					row.enabled = false;
				}
				else
				{
					if (row.font == _inUpperCase)
					{
						message = message.ToUpperInvariant();
					}
					
					row.text = message;
					row.enabled = true;
				}
			}
			for (; i < _rows.Length; i++)
			{
				_rows[i].enabled = false;
			}

			// With 6 rows, divider1 shows once count reaches 2 and divider2 once it reaches 5.
			int rows = _rows.Length - 4;
			divider1.SetActive(count >= rows);
			rows = _rows.Length - 1;
			divider2.SetActive(count >= rows);
		}
		
		private void ApplyText(Text label, string message)
		{
			if (string.IsNullOrEmpty(message))
			{
				label.gameObject.SetActive(false);
			}
			else
			{
				label.text = message;
				label.gameObject.SetActive(true);
			}
		}
		
		public void Show()
		{
			gameObject.SetActive(true);
		}
		
		public void Hide()
		{
			gameObject.SetActive(false);
		}
	}
}
