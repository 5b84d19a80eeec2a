/*
 * Bundles one modal's settings: type, features, title, message, a number, and positive and
 * negative callbacks.
 */
using System;

namespace DALBEVEL
{
	public struct ModalParams
	{
		public ModalType Type { get; set; }
		public ModalFeature Features { get; set; }
		public string Title { get; set; }
		public string Message { get; set; }
		public int Value { get; set; }
		public Action OnPositveAction { get; set; }
		public Action OnNegativeAction { get; set; }
	}
}
