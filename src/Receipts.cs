/*
 * Serializable records of one port and day's market receipts: parallel per-good arrays, plus rows
 * describing each purchase or sale with its financing and payments.
 */
using System;

namespace EconomyOverhaul {
	[Serializable]
	public sealed class ReceiptState {
		public string port;
		public int day;
		public int[] goods, amounts, totals, currencies;
		public ReceiptRowState[] rows;
	}
	[Serializable]
	public sealed class ReceiptRowState {
		public bool financed, sale;
		public int price, water, cargo, loan, interest, paid;
		public int[] shortfall, boughtPort, boughtPaid, boughtCount;
		public bool paidKnown;
	}
}
