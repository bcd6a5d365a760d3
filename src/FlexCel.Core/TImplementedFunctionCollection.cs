/*
 * Builds a fixed table of the spreadsheet functions this library implements, keyed by function
 * index. Each constructor calls Implement(), which walks a hard-coded list of indexes. For each
 * index, Implement(int) asks Support.FunctionDataSource for the function's name, index and minimum
 * and maximum argument counts, and stores them as a TImplementedFunction. The table is therefore
 * complete as soon as the object exists. It depends only on the data source and on the list
 * written in Implement(), not on any state in the instance.
 */
#region NameSpaces
using System;
using System.Collections.Generic;
using FlexCel.Core;
using System.Runtime.Serialization;

#endregion

namespace FlexCel.Core
{
	/// <summary>
	/// Keys are the Index values returned by FunctionDataSource, which Implement(int) also stores
	/// inside each TImplementedFunction, so each key matches the index held by its value.
	/// </summary>
	[Serializable]
	public class TImplementedFunctionList: Dictionary<int, TImplementedFunction> 
	{
		#region Constructor
		/// <summary>
		/// Filling happens in the constructor, so a new instance is fully populated before any
		/// caller can look up a function.
		/// </summary>
		public TImplementedFunctionList():base() 
		{   			
			Implement();
		}
		#endregion

		#region Serialization

		/// <summary>
		/// A deserialized instance also runs Implement, so its contents are filled from
		/// FunctionDataSource through the same list of indexes as a newly built one.
		/// </summary>
		protected TImplementedFunctionList(SerializationInfo info, StreamingContext context): base(info, context)
		{
			Implement();
		}

		#endregion

		/// <summary>
		/// The call order only sets insertion order, because lookups go by key. Each listed index
		/// must map to a distinct data.Index, or the Add in Implement(int) throws and the
		/// constructor fails.
		/// </summary>
		private void Implement()
		{
			#region Implement
			Implement(0);


			Implement(169);
			Implement(1);
			Implement(347);
			Implement(4);
			Implement(183);
			Implement(321);
			Implement(5);
			Implement(361);
			Implement(31);
			Implement(32);
			Implement(115);
			Implement(116);
			Implement(112);
			Implement(113);
			Implement(118);


			Implement(111);
			Implement(214);
			Implement(119);

			Implement(124);
			Implement(336);
			Implement(117);
			Implement(114);
			Implement(30);
			Implement(82);
			Implement(162);
			Implement(120);
			Implement(48);
			Implement(33);
			Implement(121);
			Implement(130);
			Implement(131);
			Implement(34);
			Implement(35);
			Implement(36);
			Implement(37);
			Implement(38);


			Implement(13);
			Implement(14);

			Implement(359);
			Implement(6);
			Implement(7);
			Implement(8);
			Implement(9);
			Implement(75);
			Implement(76);
			Implement(77);
			Implement(83);
			Implement(39);
			Implement(27);
			Implement(24);
			Implement(288);
			Implement(212);
			Implement(213);
			Implement(279);
			Implement(298);
			Implement(285);
			Implement(21);
			Implement(25);
			Implement(22);
			Implement(109);
			Implement(23);
			Implement(19);

			Implement(337);
			Implement(63);
			Implement(26);
			Implement(20);


			Implement(197);

			Implement(184);
			Implement(276);
			Implement(299);
			Implement(344);
			Implement(148);
			Implement(342);
			Implement(343);
			Implement(15);
			Implement(16);
			Implement(17);
			Implement(18);
			Implement(97);
			Implement(98);
			Implement(99);
			Implement(229);
			Implement(230);
			Implement(231);
			Implement(232);
			Implement(233);
			Implement(234);
			Implement(345);
			Implement(346);
			Implement(65);
			Implement(140);
			Implement(67);
			Implement(68);
			Implement(69);
			Implement(220);

			Implement(66);
			Implement(141);
			Implement(71);
			Implement(72);
			Implement(73);
			Implement(70);
			Implement(74);

			Implement(221);
			Implement(261);
			Implement(2);
			Implement(3);
			Implement(126);
			Implement(127);
			Implement(128);
			Implement(129);

			Implement(190);
			Implement(198);
			Implement(105);
			Implement(86);
			Implement(10);
			Implement(78);
			Implement(100);
			Implement(101);

			Implement(102);
			Implement(28);



			Implement(29);
			Implement(64);
			Implement(219);
			Implement(228);
			Implement(46);
			

			Implement(194);
			Implement(365);
			Implement(367);
			Implement(12);
			Implement(193);
			Implement(366);
			Implement(364);
			Implement(307);
			Implement(308);
			Implement(322);
			Implement(323);
			Implement(125);
			Implement(325);
			Implement(326);
			Implement(362);
			Implement(363);
			Implement(40);
			Implement(41);
			Implement(42);
			Implement(43);
			Implement(44);
			Implement(189);
			Implement(199);
			Implement(235);
			Implement(47);
			Implement(196);
			Implement(45);
			Implement(195);
			Implement(354);
			Implement(247);
			Implement(142);
			Implement(143);
			Implement(144);
			Implement(11);
			Implement(56);
			Implement(57);
			Implement(58);
			Implement(60);
			Implement(61);
			Implement(62);
			Implement(167);
			Implement(168);
			Implement(271);
			Implement(273);
			Implement(274);
			Implement(275);
			Implement(277);
			Implement(280);
			Implement(286);
			Implement(287);
			Implement(289);
			Implement(290);
			Implement(291);
			Implement(292);
			Implement(293);
			Implement(294);

			Implement(295);
			Implement(296);
			Implement(297);
			Implement(300);
			Implement(302);
			Implement(306);
			Implement(324);
			Implement(319);
			Implement(320);
			Implement(216);


			Implement(303);
			Implement(304);
			Implement(305);
			Implement(165);
			Implement(269);
			Implement(318);


			Implement(311);
			Implement(312);
			Implement(313);
			Implement(314);
			Implement(315);

			Implement(283);
			Implement(284);
			
			Implement(227);

			Implement(327);
			Implement(328);
			Implement(330);

			Implement(255);

			Implement(480);
			Implement(481);
			Implement(482);
			Implement(483);
			Implement(484);

			Implement(512);
			Implement(514);
			Implement(513);
			Implement(515);
			Implement(516);
			Implement(517);
			Implement(520);
			Implement(522);
			Implement(523);
			Implement(524);
			Implement(525);
			Implement(526);
			Implement(527);
			Implement(531);
			Implement(532);
			Implement(533);
			Implement(534);
			Implement(535);
			Implement(536);
			Implement(537);
			Implement(538);
			Implement(539);
			Implement(540);
			Implement(541);
			Implement(542);
			Implement(543);
			Implement(544);
			Implement(545);
			Implement(546);
			Implement(547);
			Implement(548);
			Implement(553);
			Implement(554);
			Implement(555);
			Implement(556);
			#endregion
		}

		private void Implement(int fn)
		{
			// The name and both argument-count bounds come straight from the data source; this
			// method adds no values of its own.
			Support.FunctionInfo data = Support.FunctionDataSource.GetData(fn);
			// Add is used rather than the indexer, so a second entry under the same Index throws
			// ArgumentException instead of silently replacing the first. The key is data.Index,
			// not fn, so lookups must use the index that the data source reports.
			Add(data.Index, new TImplementedFunction(data.Index, data.Name, data.MinArgCount, data.MaxArgCount));
		}
	}
}
