/*
 * Returns 364 strings, each through its own parameterless static accessor. Each accessor first
 * reads one slot of StringTable.CachedStrings and, only when that slot is null, returns what
 * StringTable.DecodeString gives for the same slot number and two more integers. Slot numbers run
 * from 744 in fib to 1107 in fwb, rising by exactly one from each accessor to the next, and every
 * DecodeString call repeats its accessor's slot as its first argument. The second and third
 * arguments form an unbroken chain: each call's second argument equals the previous call's second
 * plus third, starting at 13327 and ending at 21488 + 24 = 21512. The accessors keep no state of
 * their own and none of them writes to CachedStrings.
 */
namespace App.Resources
{
	internal partial class StringTable
	{

		/// <summary>
		/// Slot 744 is the lowest index here, and 13327 is the lowest second argument. 13327 + 11 =
		/// 13338, which is exactly fic's second argument, so this is the first link of the chain.
		/// </summary>
		public static string fib()
		{
			// The ?? operator evaluates its right side only when the left side is null, so
			// DecodeString runs only while slot 744 is empty. This accessor never assigns the
			// slot, so whether a later call skips decoding depends on what DecodeString does with
			// the slot. Two callers that both read the slot as null both reach DecodeString.
			return StringTable.CachedStrings[744] ?? StringTable.DecodeString(744, 13327, 11);
		}

		/// <summary>
		/// 13338 + 28 = 13366 gives fid's second argument. Editing a third argument such as this 28
		/// breaks the chain for every later call, unless each later second argument moves by the
		/// same amount.
		/// </summary>
		public static string fic()
		{
			return StringTable.CachedStrings[745] ?? StringTable.DecodeString(745, 13338, 28);
		}

		public static string fid()
		{
			// 13366 + 16 = 13382, which is fie's second argument.
			return StringTable.CachedStrings[746] ?? StringTable.DecodeString(746, 13366, 16);
		}

		public static string fie()
		{
			// The third argument 75 is the second largest in the file, behind only fkt's 566.
			// 13382 + 75 = 13457 starts fif.
			return StringTable.CachedStrings[747] ?? StringTable.DecodeString(747, 13382, 75);
		}

		public static string fif()
		{
			// 13457 + 62 = 13519 for fig, which then adds 25 to reach 13544.
			return StringTable.CachedStrings[748] ?? StringTable.DecodeString(748, 13457, 62);
		}

		public static string fig()
		{
			return StringTable.CachedStrings[749] ?? StringTable.DecodeString(749, 13519, 25);
		}

		public static string fih()
		{
			// A third argument of 3 still advances the chain: 13544 + 3 = 13547 for fii. fii adds
			// only 2, giving 13549 for fij.
			return StringTable.CachedStrings[750] ?? StringTable.DecodeString(750, 13544, 3);
		}

		public static string fii()
		{
			return StringTable.CachedStrings[751] ?? StringTable.DecodeString(751, 13547, 2);
		}

		public static string fij()
		{
			// 13549 + 47 = 13596, which is fik's second argument.
			return StringTable.CachedStrings[752] ?? StringTable.DecodeString(752, 13549, 47);
		}

		public static string fik()
		{
			return StringTable.CachedStrings[753] ?? StringTable.DecodeString(753, 13596, 8);
		}

		public static string fil()
		{
			// 13604 + 38 = 13642 for fim, and fim's 27 then leads to 13669.
			return StringTable.CachedStrings[754] ?? StringTable.DecodeString(754, 13604, 38);
		}

		public static string fim()
		{
			return StringTable.CachedStrings[755] ?? StringTable.DecodeString(755, 13642, 27);
		}

		public static string fin()
		{
			return StringTable.CachedStrings[756] ?? StringTable.DecodeString(756, 13669, 49);
		}

		public static string fio()
		{
			// 13718 + 40 = 13758, which is fip's second argument.
			return StringTable.CachedStrings[757] ?? StringTable.DecodeString(757, 13718, 40);
		}

		public static string fip()
		{
			return StringTable.CachedStrings[758] ?? StringTable.DecodeString(758, 13758, 21);
		}

		public static string fiq()
		{
			// 13779 + 43 = 13822 for fir.
			return StringTable.CachedStrings[759] ?? StringTable.DecodeString(759, 13779, 43);
		}

		public static string fir()
		{
			return StringTable.CachedStrings[760] ?? StringTable.DecodeString(760, 13822, 34);
		}

		public static string fis()
		{
			return StringTable.CachedStrings[761] ?? StringTable.DecodeString(761, 13856, 20);
		}

		public static string fit()
		{
			return StringTable.CachedStrings[762] ?? StringTable.DecodeString(762, 13876, 47);
		}

		public static string fiu()
		{
			return StringTable.CachedStrings[763] ?? StringTable.DecodeString(763, 13923, 20);
		}

		public static string fiv()
		{
			return StringTable.CachedStrings[764] ?? StringTable.DecodeString(764, 13943, 45);
		}

		public static string fiw()
		{
			// The third argument 66 appears only here and in fsb. 13988 + 66 = 14054 for the next
			// accessor.
			return StringTable.CachedStrings[765] ?? StringTable.DecodeString(765, 13988, 66);
		}

		public static string fix()
		{
			// 14054 + 51 = 14105, which is fiy's second argument.
			return StringTable.CachedStrings[766] ?? StringTable.DecodeString(766, 14054, 51);
		}

		public static string fiy()
		{
			return StringTable.CachedStrings[767] ?? StringTable.DecodeString(767, 14105, 22);
		}

		public static string fiz()
		{
			return StringTable.CachedStrings[768] ?? StringTable.DecodeString(768, 14127, 29);
		}

		public static string fja()
		{
			// The third argument 1 is the smallest in the file, shared only with fok, fot, fou and
			// fsq. The chain still moves by one: 14156 + 1 = 14157 for fjb.
			return StringTable.CachedStrings[769] ?? StringTable.DecodeString(769, 14156, 1);
		}

		public static string fjb()
		{
			return StringTable.CachedStrings[770] ?? StringTable.DecodeString(770, 14157, 20);
		}

		public static string fjc()
		{
			// 14177 + 42 = 14219 for fjd.
			return StringTable.CachedStrings[771] ?? StringTable.DecodeString(771, 14177, 42);
		}

		public static string fjd()
		{
			return StringTable.CachedStrings[772] ?? StringTable.DecodeString(772, 14219, 33);
		}

		public static string fje()
		{
			return StringTable.CachedStrings[773] ?? StringTable.DecodeString(773, 14252, 10);
		}

		public static string fjf()
		{
			return StringTable.CachedStrings[774] ?? StringTable.DecodeString(774, 14262, 21);
		}

		public static string fjg()
		{
			return StringTable.CachedStrings[775] ?? StringTable.DecodeString(775, 14283, 43);
		}

		public static string fjh()
		{
			// 14326 + 4 = 14330 gives fji's second argument.
			return StringTable.CachedStrings[776] ?? StringTable.DecodeString(776, 14326, 4);
		}

		public static string fji()
		{
			return StringTable.CachedStrings[777] ?? StringTable.DecodeString(777, 14330, 34);
		}

		public static string fjj()
		{
			return StringTable.CachedStrings[778] ?? StringTable.DecodeString(778, 14364, 10);
		}

		public static string fjk()
		{
			return StringTable.CachedStrings[779] ?? StringTable.DecodeString(779, 14374, 18);
		}

		public static string fjl()
		{
			return StringTable.CachedStrings[780] ?? StringTable.DecodeString(780, 14392, 16);
		}

		public static string fjm()
		{
			return StringTable.CachedStrings[781] ?? StringTable.DecodeString(781, 14408, 48);
		}

		public static string fjn()
		{
			// 14456 + 53 = 14509 for fjo. The value 53 also appears in fjw and fsy.
			return StringTable.CachedStrings[782] ?? StringTable.DecodeString(782, 14456, 53);
		}

		public static string fjo()
		{
			return StringTable.CachedStrings[783] ?? StringTable.DecodeString(783, 14509, 11);
		}

		public static string fjp()
		{
			return StringTable.CachedStrings[784] ?? StringTable.DecodeString(784, 14520, 28);
		}

		public static string fjq()
		{
			return StringTable.CachedStrings[785] ?? StringTable.DecodeString(785, 14548, 23);
		}

		public static string fjr()
		{
			return StringTable.CachedStrings[786] ?? StringTable.DecodeString(786, 14571, 10);
		}

		public static string fjs()
		{
			return StringTable.CachedStrings[787] ?? StringTable.DecodeString(787, 14581, 26);
		}

		public static string fjt()
		{
			// 14607 + 48 = 14655, which is fju's second argument.
			return StringTable.CachedStrings[788] ?? StringTable.DecodeString(788, 14607, 48);
		}

		public static string fju()
		{
			return StringTable.CachedStrings[789] ?? StringTable.DecodeString(789, 14655, 39);
		}

		public static string fjv()
		{
			return StringTable.CachedStrings[790] ?? StringTable.DecodeString(790, 14694, 13);
		}

		public static string fjw()
		{
			return StringTable.CachedStrings[791] ?? StringTable.DecodeString(791, 14707, 53);
		}

		public static string fjx()
		{
			return StringTable.CachedStrings[792] ?? StringTable.DecodeString(792, 14760, 25);
		}

		public static string fjy()
		{
			// 14785 + 47 = 14832 for fjz.
			return StringTable.CachedStrings[793] ?? StringTable.DecodeString(793, 14785, 47);
		}

		public static string fjz()
		{
			return StringTable.CachedStrings[794] ?? StringTable.DecodeString(794, 14832, 41);
		}

		public static string fka()
		{
			return StringTable.CachedStrings[795] ?? StringTable.DecodeString(795, 14873, 29);
		}

		public static string fkb()
		{
			return StringTable.CachedStrings[796] ?? StringTable.DecodeString(796, 14902, 10);
		}

		public static string fkc()
		{
			// 14912 + 7 = 14919 for fkd.
			return StringTable.CachedStrings[797] ?? StringTable.DecodeString(797, 14912, 7);
		}

		public static string fkd()
		{
			return StringTable.CachedStrings[798] ?? StringTable.DecodeString(798, 14919, 15);
		}

		public static string fke()
		{
			return StringTable.CachedStrings[799] ?? StringTable.DecodeString(799, 14934, 38);
		}

		public static string fkf()
		{
			return StringTable.CachedStrings[800] ?? StringTable.DecodeString(800, 14972, 35);
		}

		public static string fkg()
		{
			// 15007 + 46 = 15053 for fkh, whose 44 then brings the chain to 15097.
			return StringTable.CachedStrings[801] ?? StringTable.DecodeString(801, 15007, 46);
		}

		public static string fkh()
		{
			return StringTable.CachedStrings[802] ?? StringTable.DecodeString(802, 15053, 44);
		}

		public static string fki()
		{
			// The eleven calls from fki to fks all use small third arguments: 3, 3, 5, 3, 7, 4, 6,
			// 6, 5, 10 and 11. They sum to 63, so they carry the chain from 15097 to 15160.
			return StringTable.CachedStrings[803] ?? StringTable.DecodeString(803, 15097, 3);
		}

		public static string fkj()
		{
			return StringTable.CachedStrings[804] ?? StringTable.DecodeString(804, 15100, 3);
		}

		public static string fkk()
		{
			return StringTable.CachedStrings[805] ?? StringTable.DecodeString(805, 15103, 5);
		}

		public static string fkl()
		{
			return StringTable.CachedStrings[806] ?? StringTable.DecodeString(806, 15108, 3);
		}

		public static string fkm()
		{
			return StringTable.CachedStrings[807] ?? StringTable.DecodeString(807, 15111, 7);
		}

		public static string fkn()
		{
			return StringTable.CachedStrings[808] ?? StringTable.DecodeString(808, 15118, 4);
		}

		public static string fko()
		{
			return StringTable.CachedStrings[809] ?? StringTable.DecodeString(809, 15122, 6);
		}

		public static string fkp()
		{
			return StringTable.CachedStrings[810] ?? StringTable.DecodeString(810, 15128, 6);
		}

		public static string fkq()
		{
			// 15134 + 5 = 15139 for fkr.
			return StringTable.CachedStrings[811] ?? StringTable.DecodeString(811, 15134, 5);
		}

		public static string fkr()
		{
			return StringTable.CachedStrings[812] ?? StringTable.DecodeString(812, 15139, 10);
		}

		public static string fks()
		{
			// 15149 + 11 = 15160, which is exactly fkt's second argument and closes the run of
			// small values.
			return StringTable.CachedStrings[813] ?? StringTable.DecodeString(813, 15149, 11);
		}

		public static string fkt()
		{
			// The third argument 566 is by far the largest in the file. 15160 + 566 = 15726 for
			// fku. The 293 accessors from fku to fwb all have second arguments that depend on this
			// value.
			return StringTable.CachedStrings[814] ?? StringTable.DecodeString(814, 15160, 566);
		}

		public static string fku()
		{
			// 15726 + 5 = 15731 for fkv.
			return StringTable.CachedStrings[815] ?? StringTable.DecodeString(815, 15726, 5);
		}

		public static string fkv()
		{
			return StringTable.CachedStrings[816] ?? StringTable.DecodeString(816, 15731, 12);
		}

		public static string fkw()
		{
			return StringTable.CachedStrings[817] ?? StringTable.DecodeString(817, 15743, 25);
		}

		public static string fkx()
		{
			return StringTable.CachedStrings[818] ?? StringTable.DecodeString(818, 15768, 31);
		}

		public static string fky()
		{
			// The third argument 63 is shared with fuu. 15799 + 63 = 15862 starts fkz.
			return StringTable.CachedStrings[819] ?? StringTable.DecodeString(819, 15799, 63);
		}

		public static string fkz()
		{
			// fkz and fla both use 16, stepping 15862 to 15878 to 15894. flb and flc then use 15
			// each to reach 15924.
			return StringTable.CachedStrings[820] ?? StringTable.DecodeString(820, 15862, 16);
		}

		public static string fla()
		{
			return StringTable.CachedStrings[821] ?? StringTable.DecodeString(821, 15878, 16);
		}

		public static string flb()
		{
			return StringTable.CachedStrings[822] ?? StringTable.DecodeString(822, 15894, 15);
		}

		public static string flc()
		{
			return StringTable.CachedStrings[823] ?? StringTable.DecodeString(823, 15909, 15);
		}

		public static string fld()
		{
			// The nine calls from fld to fll all use 14. Their second arguments step 15924, 15938,
			// 15952 and so on, and 9 × 14 = 126 leads to 16050 at flm.
			return StringTable.CachedStrings[824] ?? StringTable.DecodeString(824, 15924, 14);
		}

		public static string fle()
		{
			return StringTable.CachedStrings[825] ?? StringTable.DecodeString(825, 15938, 14);
		}

		public static string flf()
		{
			return StringTable.CachedStrings[826] ?? StringTable.DecodeString(826, 15952, 14);
		}

		public static string flg()
		{
			return StringTable.CachedStrings[827] ?? StringTable.DecodeString(827, 15966, 14);
		}

		public static string flh()
		{
			return StringTable.CachedStrings[828] ?? StringTable.DecodeString(828, 15980, 14);
		}

		public static string fli()
		{
			return StringTable.CachedStrings[829] ?? StringTable.DecodeString(829, 15994, 14);
		}

		public static string flj()
		{
			return StringTable.CachedStrings[830] ?? StringTable.DecodeString(830, 16008, 14);
		}

		public static string flk()
		{
			return StringTable.CachedStrings[831] ?? StringTable.DecodeString(831, 16022, 14);
		}

		public static string fll()
		{
			// 16036 + 14 = 16050, the last call of the run of fourteens.
			return StringTable.CachedStrings[832] ?? StringTable.DecodeString(832, 16036, 14);
		}

		public static string flm()
		{
			// The three calls flm, fln and flo each use 10, moving the chain from 16050 to 16080.
			return StringTable.CachedStrings[833] ?? StringTable.DecodeString(833, 16050, 10);
		}

		public static string fln()
		{
			return StringTable.CachedStrings[834] ?? StringTable.DecodeString(834, 16060, 10);
		}

		public static string flo()
		{
			return StringTable.CachedStrings[835] ?? StringTable.DecodeString(835, 16070, 10);
		}

		public static string flp()
		{
			// The five calls from flp to flt each use 9. 16080 + 5 × 9 = 16125, which is flu's
			// second argument.
			return StringTable.CachedStrings[836] ?? StringTable.DecodeString(836, 16080, 9);
		}

		public static string flq()
		{
			return StringTable.CachedStrings[837] ?? StringTable.DecodeString(837, 16089, 9);
		}

		public static string flr()
		{
			return StringTable.CachedStrings[838] ?? StringTable.DecodeString(838, 16098, 9);
		}

		public static string fls()
		{
			return StringTable.CachedStrings[839] ?? StringTable.DecodeString(839, 16107, 9);
		}

		public static string flt()
		{
			return StringTable.CachedStrings[840] ?? StringTable.DecodeString(840, 16116, 9);
		}

		public static string flu()
		{
			// The eleven calls from flu to fme each use 11. 16125 + 11 × 11 = 16246.
			return StringTable.CachedStrings[841] ?? StringTable.DecodeString(841, 16125, 11);
		}

		public static string flv()
		{
			return StringTable.CachedStrings[842] ?? StringTable.DecodeString(842, 16136, 11);
		}

		public static string flw()
		{
			return StringTable.CachedStrings[843] ?? StringTable.DecodeString(843, 16147, 11);
		}

		public static string flx()
		{
			return StringTable.CachedStrings[844] ?? StringTable.DecodeString(844, 16158, 11);
		}

		public static string fly()
		{
			return StringTable.CachedStrings[845] ?? StringTable.DecodeString(845, 16169, 11);
		}

		public static string flz()
		{
			return StringTable.CachedStrings[846] ?? StringTable.DecodeString(846, 16180, 11);
		}

		public static string fma()
		{
			return StringTable.CachedStrings[847] ?? StringTable.DecodeString(847, 16191, 11);
		}

		public static string fmb()
		{
			return StringTable.CachedStrings[848] ?? StringTable.DecodeString(848, 16202, 11);
		}

		public static string fmc()
		{
			return StringTable.CachedStrings[849] ?? StringTable.DecodeString(849, 16213, 11);
		}

		public static string fmd()
		{
			return StringTable.CachedStrings[850] ?? StringTable.DecodeString(850, 16224, 11);
		}

		public static string fme()
		{
			// 16235 + 11 = 16246, which is fmf's second argument and the end of the run of
			// elevens.
			return StringTable.CachedStrings[851] ?? StringTable.DecodeString(851, 16235, 11);
		}

		public static string fmf()
		{
			// The four calls from fmf to fmi each use 13. 16246 + 4 × 13 = 16298.
			return StringTable.CachedStrings[852] ?? StringTable.DecodeString(852, 16246, 13);
		}

		public static string fmg()
		{
			return StringTable.CachedStrings[853] ?? StringTable.DecodeString(853, 16259, 13);
		}

		public static string fmh()
		{
			return StringTable.CachedStrings[854] ?? StringTable.DecodeString(854, 16272, 13);
		}

		public static string fmi()
		{
			return StringTable.CachedStrings[855] ?? StringTable.DecodeString(855, 16285, 13);
		}

		public static string fmj()
		{
			// fmj uses 20, then fmk and fml use 19 each: 16298 → 16318 → 16337 → 16356.
			return StringTable.CachedStrings[856] ?? StringTable.DecodeString(856, 16298, 20);
		}

		public static string fmk()
		{
			return StringTable.CachedStrings[857] ?? StringTable.DecodeString(857, 16318, 19);
		}

		public static string fml()
		{
			return StringTable.CachedStrings[858] ?? StringTable.DecodeString(858, 16337, 19);
		}

		public static string fmm()
		{
			// 16356 + 7 = 16363, where the next run starts.
			return StringTable.CachedStrings[859] ?? StringTable.DecodeString(859, 16356, 7);
		}

		public static string fmn()
		{
			// The six calls from fmn to fms each use 12. 16363 + 6 × 12 = 16435.
			return StringTable.CachedStrings[860] ?? StringTable.DecodeString(860, 16363, 12);
		}

		public static string fmo()
		{
			return StringTable.CachedStrings[861] ?? StringTable.DecodeString(861, 16375, 12);
		}

		public static string fmp()
		{
			return StringTable.CachedStrings[862] ?? StringTable.DecodeString(862, 16387, 12);
		}

		public static string fmq()
		{
			return StringTable.CachedStrings[863] ?? StringTable.DecodeString(863, 16399, 12);
		}

		public static string fmr()
		{
			return StringTable.CachedStrings[864] ?? StringTable.DecodeString(864, 16411, 12);
		}

		public static string fms()
		{
			return StringTable.CachedStrings[865] ?? StringTable.DecodeString(865, 16423, 12);
		}

		public static string fmt()
		{
			// fmt, fmu and fmv each use 8, taking the chain from 16435 to 16459.
			return StringTable.CachedStrings[866] ?? StringTable.DecodeString(866, 16435, 8);
		}

		public static string fmu()
		{
			return StringTable.CachedStrings[867] ?? StringTable.DecodeString(867, 16443, 8);
		}

		public static string fmv()
		{
			return StringTable.CachedStrings[868] ?? StringTable.DecodeString(868, 16451, 8);
		}

		public static string fmw()
		{
			// The four calls from fmw to fmz each use 18. 16459 + 4 × 18 = 16531.
			return StringTable.CachedStrings[869] ?? StringTable.DecodeString(869, 16459, 18);
		}

		public static string fmx()
		{
			return StringTable.CachedStrings[870] ?? StringTable.DecodeString(870, 16477, 18);
		}

		public static string fmy()
		{
			return StringTable.CachedStrings[871] ?? StringTable.DecodeString(871, 16495, 18);
		}

		public static string fmz()
		{
			return StringTable.CachedStrings[872] ?? StringTable.DecodeString(872, 16513, 18);
		}

		public static string fna()
		{
			// fna, fnb and fnc each use 24, moving the chain from 16531 to 16603.
			return StringTable.CachedStrings[873] ?? StringTable.DecodeString(873, 16531, 24);
		}

		public static string fnb()
		{
			return StringTable.CachedStrings[874] ?? StringTable.DecodeString(874, 16555, 24);
		}

		public static string fnc()
		{
			return StringTable.CachedStrings[875] ?? StringTable.DecodeString(875, 16579, 24);
		}

		public static string fnd()
		{
			// fnd and fne each use 22, giving 16603 + 44 = 16647.
			return StringTable.CachedStrings[876] ?? StringTable.DecodeString(876, 16603, 22);
		}

		public static string fne()
		{
			return StringTable.CachedStrings[877] ?? StringTable.DecodeString(877, 16625, 22);
		}

		public static string fnf()
		{
			// fnf, fng and fnh each use 17, giving 16647 + 51 = 16698.
			return StringTable.CachedStrings[878] ?? StringTable.DecodeString(878, 16647, 17);
		}

		public static string fng()
		{
			return StringTable.CachedStrings[879] ?? StringTable.DecodeString(879, 16664, 17);
		}

		public static string fnh()
		{
			return StringTable.CachedStrings[880] ?? StringTable.DecodeString(880, 16681, 17);
		}

		public static string fni()
		{
			// The twelve calls from fni to fnt use third arguments between 2 and 9 that sum to 54.
			// They carry the chain from 16698 to 16752, fnu's second argument.
			return StringTable.CachedStrings[881] ?? StringTable.DecodeString(881, 16698, 4);
		}

		public static string fnj()
		{
			return StringTable.CachedStrings[882] ?? StringTable.DecodeString(882, 16702, 2);
		}

		public static string fnk()
		{
			return StringTable.CachedStrings[883] ?? StringTable.DecodeString(883, 16704, 4);
		}

		public static string fnl()
		{
			return StringTable.CachedStrings[884] ?? StringTable.DecodeString(884, 16708, 4);
		}

		public static string fnm()
		{
			return StringTable.CachedStrings[885] ?? StringTable.DecodeString(885, 16712, 3);
		}

		public static string fnn()
		{
			return StringTable.CachedStrings[886] ?? StringTable.DecodeString(886, 16715, 4);
		}

		public static string fno()
		{
			return StringTable.CachedStrings[887] ?? StringTable.DecodeString(887, 16719, 3);
		}

		public static string fnp()
		{
			return StringTable.CachedStrings[888] ?? StringTable.DecodeString(888, 16722, 6);
		}

		public static string fnq()
		{
			return StringTable.CachedStrings[889] ?? StringTable.DecodeString(889, 16728, 9);
		}

		public static string fnr()
		{
			return StringTable.CachedStrings[890] ?? StringTable.DecodeString(890, 16737, 3);
		}

		public static string fns()
		{
			return StringTable.CachedStrings[891] ?? StringTable.DecodeString(891, 16740, 5);
		}

		public static string fnt()
		{
			return StringTable.CachedStrings[892] ?? StringTable.DecodeString(892, 16745, 7);
		}

		public static string fnu()
		{
			// 16752 + 29 = 16781 for fnv.
			return StringTable.CachedStrings[893] ?? StringTable.DecodeString(893, 16752, 29);
		}

		public static string fnv()
		{
			return StringTable.CachedStrings[894] ?? StringTable.DecodeString(894, 16781, 8);
		}

		public static string fnw()
		{
			return StringTable.CachedStrings[895] ?? StringTable.DecodeString(895, 16789, 10);
		}

		public static string fnx()
		{
			return StringTable.CachedStrings[896] ?? StringTable.DecodeString(896, 16799, 5);
		}

		public static string fny()
		{
			return StringTable.CachedStrings[897] ?? StringTable.DecodeString(897, 16804, 13);
		}

		public static string fnz()
		{
			// The third argument 70 is the third largest in the file. 16817 + 70 = 16887 for foa.
			return StringTable.CachedStrings[898] ?? StringTable.DecodeString(898, 16817, 70);
		}

		public static string foa()
		{
			return StringTable.CachedStrings[899] ?? StringTable.DecodeString(899, 16887, 48);
		}

		public static string fob()
		{
			return StringTable.CachedStrings[900] ?? StringTable.DecodeString(900, 16935, 34);
		}

		public static string foc()
		{
			return StringTable.CachedStrings[901] ?? StringTable.DecodeString(901, 16969, 52);
		}

		public static string fod()
		{
			return StringTable.CachedStrings[902] ?? StringTable.DecodeString(902, 17021, 9);
		}

		public static string foe()
		{
			// The third argument 69 is just below fnz's 70. 17030 + 69 = 17099 for fof.
			return StringTable.CachedStrings[903] ?? StringTable.DecodeString(903, 17030, 69);
		}

		public static string fof()
		{
			return StringTable.CachedStrings[904] ?? StringTable.DecodeString(904, 17099, 38);
		}

		public static string fog()
		{
			return StringTable.CachedStrings[905] ?? StringTable.DecodeString(905, 17137, 12);
		}

		public static string foh()
		{
			return StringTable.CachedStrings[906] ?? StringTable.DecodeString(906, 17149, 15);
		}

		public static string foi()
		{
			return StringTable.CachedStrings[907] ?? StringTable.DecodeString(907, 17164, 11);
		}

		public static string foj()
		{
			return StringTable.CachedStrings[908] ?? StringTable.DecodeString(908, 17175, 12);
		}

		public static string fok()
		{
			// Another third argument of 1: 17187 + 1 = 17188 for fol.
			return StringTable.CachedStrings[909] ?? StringTable.DecodeString(909, 17187, 1);
		}

		public static string fol()
		{
			return StringTable.CachedStrings[910] ?? StringTable.DecodeString(910, 17188, 3);
		}

		public static string fom()
		{
			return StringTable.CachedStrings[911] ?? StringTable.DecodeString(911, 17191, 3);
		}

		public static string fon()
		{
			return StringTable.CachedStrings[912] ?? StringTable.DecodeString(912, 17194, 4);
		}

		public static string foo()
		{
			return StringTable.CachedStrings[913] ?? StringTable.DecodeString(913, 17198, 12);
		}

		public static string fop()
		{
			return StringTable.CachedStrings[914] ?? StringTable.DecodeString(914, 17210, 6);
		}

		/// <summary>
		/// The next accessor is named fos, yet its slot is 916, one above this slot 915. Its second
		/// argument 17223 equals 17216 + 7, so the slot numbers and the chain have no gap here
		/// whatever the names do.
		/// </summary>
		public static string foq()
		{
			return StringTable.CachedStrings[915] ?? StringTable.DecodeString(915, 17216, 7);
		}

		public static string fos()
		{
			return StringTable.CachedStrings[916] ?? StringTable.DecodeString(916, 17223, 9);
		}

		public static string fot()
		{
			// fot and fou both use 1, stepping the chain 17232 → 17233 → 17234.
			return StringTable.CachedStrings[917] ?? StringTable.DecodeString(917, 17232, 1);
		}

		public static string fou()
		{
			return StringTable.CachedStrings[918] ?? StringTable.DecodeString(918, 17233, 1);
		}

		public static string fov()
		{
			return StringTable.CachedStrings[919] ?? StringTable.DecodeString(919, 17234, 10);
		}

		public static string fow()
		{
			return StringTable.CachedStrings[920] ?? StringTable.DecodeString(920, 17244, 14);
		}

		public static string fox()
		{
			return StringTable.CachedStrings[921] ?? StringTable.DecodeString(921, 17258, 20);
		}

		public static string foy()
		{
			return StringTable.CachedStrings[922] ?? StringTable.DecodeString(922, 17278, 15);
		}

		public static string foz()
		{
			return StringTable.CachedStrings[923] ?? StringTable.DecodeString(923, 17293, 10);
		}

		public static string fpa()
		{
			return StringTable.CachedStrings[924] ?? StringTable.DecodeString(924, 17303, 6);
		}

		public static string fpb()
		{
			return StringTable.CachedStrings[925] ?? StringTable.DecodeString(925, 17309, 10);
		}

		public static string fpc()
		{
			// 17319 + 20 = 17339 for fpd.
			return StringTable.CachedStrings[926] ?? StringTable.DecodeString(926, 17319, 20);
		}

		public static string fpd()
		{
			return StringTable.CachedStrings[927] ?? StringTable.DecodeString(927, 17339, 8);
		}

		public static string fpe()
		{
			return StringTable.CachedStrings[928] ?? StringTable.DecodeString(928, 17347, 14);
		}

		public static string fpf()
		{
			return StringTable.CachedStrings[929] ?? StringTable.DecodeString(929, 17361, 15);
		}

		public static string fpg()
		{
			return StringTable.CachedStrings[930] ?? StringTable.DecodeString(930, 17376, 17);
		}

		public static string fph()
		{
			return StringTable.CachedStrings[931] ?? StringTable.DecodeString(931, 17393, 18);
		}

		public static string fpi()
		{
			return StringTable.CachedStrings[932] ?? StringTable.DecodeString(932, 17411, 19);
		}

		public static string fpj()
		{
			return StringTable.CachedStrings[933] ?? StringTable.DecodeString(933, 17430, 17);
		}

		public static string fpk()
		{
			return StringTable.CachedStrings[934] ?? StringTable.DecodeString(934, 17447, 11);
		}

		public static string fpl()
		{
			return StringTable.CachedStrings[935] ?? StringTable.DecodeString(935, 17458, 10);
		}

		public static string fpm()
		{
			return StringTable.CachedStrings[936] ?? StringTable.DecodeString(936, 17468, 12);
		}

		public static string fpn()
		{
			return StringTable.CachedStrings[937] ?? StringTable.DecodeString(937, 17480, 10);
		}

		public static string fpo()
		{
			return StringTable.CachedStrings[938] ?? StringTable.DecodeString(938, 17490, 5);
		}

		public static string fpp()
		{
			// 17495 + 21 = 17516, which is fpq's second argument.
			return StringTable.CachedStrings[939] ?? StringTable.DecodeString(939, 17495, 21);
		}

		public static string fpq()
		{
			return StringTable.CachedStrings[940] ?? StringTable.DecodeString(940, 17516, 9);
		}

		public static string fpr()
		{
			return StringTable.CachedStrings[941] ?? StringTable.DecodeString(941, 17525, 16);
		}

		public static string fps()
		{
			return StringTable.CachedStrings[942] ?? StringTable.DecodeString(942, 17541, 14);
		}

		public static string fpt()
		{
			return StringTable.CachedStrings[943] ?? StringTable.DecodeString(943, 17555, 12);
		}

		public static string fpu()
		{
			return StringTable.CachedStrings[944] ?? StringTable.DecodeString(944, 17567, 16);
		}

		public static string fpv()
		{
			return StringTable.CachedStrings[945] ?? StringTable.DecodeString(945, 17583, 10);
		}

		public static string fpw()
		{
			return StringTable.CachedStrings[946] ?? StringTable.DecodeString(946, 17593, 10);
		}

		public static string fpx()
		{
			return StringTable.CachedStrings[947] ?? StringTable.DecodeString(947, 17603, 14);
		}

		public static string fpy()
		{
			return StringTable.CachedStrings[948] ?? StringTable.DecodeString(948, 17617, 15);
		}

		public static string fpz()
		{
			return StringTable.CachedStrings[949] ?? StringTable.DecodeString(949, 17632, 12);
		}

		public static string fqa()
		{
			return StringTable.CachedStrings[950] ?? StringTable.DecodeString(950, 17644, 13);
		}

		public static string fqb()
		{
			// 17657 + 20 = 17677 for fqc.
			return StringTable.CachedStrings[951] ?? StringTable.DecodeString(951, 17657, 20);
		}

		public static string fqc()
		{
			return StringTable.CachedStrings[952] ?? StringTable.DecodeString(952, 17677, 14);
		}

		public static string fqd()
		{
			return StringTable.CachedStrings[953] ?? StringTable.DecodeString(953, 17691, 12);
		}

		public static string fqe()
		{
			return StringTable.CachedStrings[954] ?? StringTable.DecodeString(954, 17703, 11);
		}

		public static string fqf()
		{
			return StringTable.CachedStrings[955] ?? StringTable.DecodeString(955, 17714, 18);
		}

		public static string fqg()
		{
			return StringTable.CachedStrings[956] ?? StringTable.DecodeString(956, 17732, 15);
		}

		public static string fqh()
		{
			return StringTable.CachedStrings[957] ?? StringTable.DecodeString(957, 17747, 9);
		}

		public static string fqi()
		{
			return StringTable.CachedStrings[958] ?? StringTable.DecodeString(958, 17756, 11);
		}

		public static string fqj()
		{
			return StringTable.CachedStrings[959] ?? StringTable.DecodeString(959, 17767, 10);
		}

		public static string fqk()
		{
			return StringTable.CachedStrings[960] ?? StringTable.DecodeString(960, 17777, 14);
		}

		public static string fql()
		{
			return StringTable.CachedStrings[961] ?? StringTable.DecodeString(961, 17791, 13);
		}

		public static string fqm()
		{
			return StringTable.CachedStrings[962] ?? StringTable.DecodeString(962, 17804, 11);
		}

		public static string fqn()
		{
			return StringTable.CachedStrings[963] ?? StringTable.DecodeString(963, 17815, 10);
		}

		public static string fqo()
		{
			return StringTable.CachedStrings[964] ?? StringTable.DecodeString(964, 17825, 6);
		}

		public static string fqp()
		{
			return StringTable.CachedStrings[965] ?? StringTable.DecodeString(965, 17831, 7);
		}

		public static string fqq()
		{
			return StringTable.CachedStrings[966] ?? StringTable.DecodeString(966, 17838, 12);
		}

		public static string fqr()
		{
			return StringTable.CachedStrings[967] ?? StringTable.DecodeString(967, 17850, 13);
		}

		public static string fqs()
		{
			// 17863 + 20 = 17883 for fqt.
			return StringTable.CachedStrings[968] ?? StringTable.DecodeString(968, 17863, 20);
		}

		public static string fqt()
		{
			return StringTable.CachedStrings[969] ?? StringTable.DecodeString(969, 17883, 8);
		}

		public static string fqu()
		{
			return StringTable.CachedStrings[970] ?? StringTable.DecodeString(970, 17891, 15);
		}

		public static string fqv()
		{
			return StringTable.CachedStrings[971] ?? StringTable.DecodeString(971, 17906, 9);
		}

		public static string fqw()
		{
			return StringTable.CachedStrings[972] ?? StringTable.DecodeString(972, 17915, 11);
		}

		public static string fqx()
		{
			return StringTable.CachedStrings[973] ?? StringTable.DecodeString(973, 17926, 8);
		}

		public static string fqy()
		{
			return StringTable.CachedStrings[974] ?? StringTable.DecodeString(974, 17934, 12);
		}

		public static string fqz()
		{
			return StringTable.CachedStrings[975] ?? StringTable.DecodeString(975, 17946, 10);
		}

		public static string fra()
		{
			return StringTable.CachedStrings[976] ?? StringTable.DecodeString(976, 17956, 6);
		}

		public static string frb()
		{
			// 17962 + 32 = 17994 for frc.
			return StringTable.CachedStrings[977] ?? StringTable.DecodeString(977, 17962, 32);
		}

		public static string frc()
		{
			return StringTable.CachedStrings[978] ?? StringTable.DecodeString(978, 17994, 14);
		}

		public static string frd()
		{
			return StringTable.CachedStrings[979] ?? StringTable.DecodeString(979, 18008, 13);
		}

		public static string fre()
		{
			return StringTable.CachedStrings[980] ?? StringTable.DecodeString(980, 18021, 13);
		}

		public static string frf()
		{
			// The third argument 57 appears only here and in fus. 18034 + 57 = 18091 for frg.
			return StringTable.CachedStrings[981] ?? StringTable.DecodeString(981, 18034, 57);
		}

		public static string frg()
		{
			return StringTable.CachedStrings[982] ?? StringTable.DecodeString(982, 18091, 4);
		}

		public static string frh()
		{
			return StringTable.CachedStrings[983] ?? StringTable.DecodeString(983, 18095, 6);
		}

		public static string fri()
		{
			return StringTable.CachedStrings[984] ?? StringTable.DecodeString(984, 18101, 6);
		}

		public static string frj()
		{
			return StringTable.CachedStrings[985] ?? StringTable.DecodeString(985, 18107, 8);
		}

		public static string frk()
		{
			return StringTable.CachedStrings[986] ?? StringTable.DecodeString(986, 18115, 13);
		}

		public static string frl()
		{
			return StringTable.CachedStrings[987] ?? StringTable.DecodeString(987, 18128, 11);
		}

		public static string frm()
		{
			return StringTable.CachedStrings[988] ?? StringTable.DecodeString(988, 18139, 11);
		}

		public static string frn()
		{
			return StringTable.CachedStrings[989] ?? StringTable.DecodeString(989, 18150, 16);
		}

		public static string fro()
		{
			return StringTable.CachedStrings[990] ?? StringTable.DecodeString(990, 18166, 16);
		}

		public static string frp()
		{
			return StringTable.CachedStrings[991] ?? StringTable.DecodeString(991, 18182, 17);
		}

		public static string frq()
		{
			return StringTable.CachedStrings[992] ?? StringTable.DecodeString(992, 18199, 10);
		}

		public static string frr()
		{
			return StringTable.CachedStrings[993] ?? StringTable.DecodeString(993, 18209, 15);
		}

		public static string frs()
		{
			return StringTable.CachedStrings[994] ?? StringTable.DecodeString(994, 18224, 14);
		}

		public static string frt()
		{
			return StringTable.CachedStrings[995] ?? StringTable.DecodeString(995, 18238, 11);
		}

		public static string fru()
		{
			return StringTable.CachedStrings[996] ?? StringTable.DecodeString(996, 18249, 28);
		}

		public static string frv()
		{
			return StringTable.CachedStrings[997] ?? StringTable.DecodeString(997, 18277, 37);
		}

		public static string frw()
		{
			return StringTable.CachedStrings[998] ?? StringTable.DecodeString(998, 18314, 46);
		}

		public static string frx()
		{
			return StringTable.CachedStrings[999] ?? StringTable.DecodeString(999, 18360, 44);
		}

		public static string fry()
		{
			// Slot 1000 follows the same rule as the three-digit slots. 18404 + 45 = 18449 for
			// frz.
			return StringTable.CachedStrings[1000] ?? StringTable.DecodeString(1000, 18404, 45);
		}

		public static string frz()
		{
			return StringTable.CachedStrings[1001] ?? StringTable.DecodeString(1001, 18449, 39);
		}

		public static string fsa()
		{
			return StringTable.CachedStrings[1002] ?? StringTable.DecodeString(1002, 18488, 28);
		}

		public static string fsb()
		{
			// 18516 + 66 = 18582 for fsc, matching fiw's third argument.
			return StringTable.CachedStrings[1003] ?? StringTable.DecodeString(1003, 18516, 66);
		}

		public static string fsc()
		{
			return StringTable.CachedStrings[1004] ?? StringTable.DecodeString(1004, 18582, 11);
		}

		public static string fsd()
		{
			// 18593 + 59 = 18652 for fse.
			return StringTable.CachedStrings[1005] ?? StringTable.DecodeString(1005, 18593, 59);
		}

		public static string fse()
		{
			return StringTable.CachedStrings[1006] ?? StringTable.DecodeString(1006, 18652, 26);
		}

		public static string fsf()
		{
			return StringTable.CachedStrings[1007] ?? StringTable.DecodeString(1007, 18678, 25);
		}

		public static string fsg()
		{
			return StringTable.CachedStrings[1008] ?? StringTable.DecodeString(1008, 18703, 40);
		}

		public static string fsh()
		{
			return StringTable.CachedStrings[1009] ?? StringTable.DecodeString(1009, 18743, 30);
		}

		public static string fsi()
		{
			return StringTable.CachedStrings[1010] ?? StringTable.DecodeString(1010, 18773, 25);
		}

		public static string fsj()
		{
			return StringTable.CachedStrings[1011] ?? StringTable.DecodeString(1011, 18798, 14);
		}

		public static string fsk()
		{
			return StringTable.CachedStrings[1012] ?? StringTable.DecodeString(1012, 18812, 10);
		}

		public static string fsl()
		{
			return StringTable.CachedStrings[1013] ?? StringTable.DecodeString(1013, 18822, 16);
		}

		public static string fsm()
		{
			return StringTable.CachedStrings[1014] ?? StringTable.DecodeString(1014, 18838, 24);
		}

		public static string fsn()
		{
			return StringTable.CachedStrings[1015] ?? StringTable.DecodeString(1015, 18862, 19);
		}

		public static string fso()
		{
			return StringTable.CachedStrings[1016] ?? StringTable.DecodeString(1016, 18881, 47);
		}

		public static string fsp()
		{
			return StringTable.CachedStrings[1017] ?? StringTable.DecodeString(1017, 18928, 13);
		}

		public static string fsq()
		{
			// The last third argument of 1 in the file: 18941 + 1 = 18942 for fsr.
			return StringTable.CachedStrings[1018] ?? StringTable.DecodeString(1018, 18941, 1);
		}

		public static string fsr()
		{
			return StringTable.CachedStrings[1019] ?? StringTable.DecodeString(1019, 18942, 4);
		}

		public static string fss()
		{
			return StringTable.CachedStrings[1020] ?? StringTable.DecodeString(1020, 18946, 42);
		}

		public static string fst()
		{
			return StringTable.CachedStrings[1021] ?? StringTable.DecodeString(1021, 18988, 20);
		}

		public static string fsu()
		{
			return StringTable.CachedStrings[1022] ?? StringTable.DecodeString(1022, 19008, 37);
		}

		public static string fsv()
		{
			return StringTable.CachedStrings[1023] ?? StringTable.DecodeString(1023, 19045, 45);
		}

		public static string fsw()
		{
			return StringTable.CachedStrings[1024] ?? StringTable.DecodeString(1024, 19090, 7);
		}

		public static string fsx()
		{
			return StringTable.CachedStrings[1025] ?? StringTable.DecodeString(1025, 19097, 8);
		}

		public static string fsy()
		{
			// 19105 + 53 = 19158 for fsz.
			return StringTable.CachedStrings[1026] ?? StringTable.DecodeString(1026, 19105, 53);
		}

		public static string fsz()
		{
			return StringTable.CachedStrings[1027] ?? StringTable.DecodeString(1027, 19158, 19);
		}

		public static string fta()
		{
			return StringTable.CachedStrings[1028] ?? StringTable.DecodeString(1028, 19177, 44);
		}

		public static string ftb()
		{
			return StringTable.CachedStrings[1029] ?? StringTable.DecodeString(1029, 19221, 25);
		}

		public static string ftc()
		{
			return StringTable.CachedStrings[1030] ?? StringTable.DecodeString(1030, 19246, 33);
		}

		public static string ftd()
		{
			return StringTable.CachedStrings[1031] ?? StringTable.DecodeString(1031, 19279, 23);
		}

		public static string fte()
		{
			return StringTable.CachedStrings[1032] ?? StringTable.DecodeString(1032, 19302, 48);
		}

		public static string ftf()
		{
			// 19350 + 2 = 19352 for ftg.
			return StringTable.CachedStrings[1033] ?? StringTable.DecodeString(1033, 19350, 2);
		}

		public static string ftg()
		{
			return StringTable.CachedStrings[1034] ?? StringTable.DecodeString(1034, 19352, 25);
		}

		public static string fth()
		{
			return StringTable.CachedStrings[1035] ?? StringTable.DecodeString(1035, 19377, 25);
		}

		public static string fti()
		{
			return StringTable.CachedStrings[1036] ?? StringTable.DecodeString(1036, 19402, 9);
		}

		public static string ftj()
		{
			return StringTable.CachedStrings[1037] ?? StringTable.DecodeString(1037, 19411, 21);
		}

		public static string ftk()
		{
			return StringTable.CachedStrings[1038] ?? StringTable.DecodeString(1038, 19432, 40);
		}

		public static string ftl()
		{
			return StringTable.CachedStrings[1039] ?? StringTable.DecodeString(1039, 19472, 7);
		}

		public static string ftm()
		{
			return StringTable.CachedStrings[1040] ?? StringTable.DecodeString(1040, 19479, 51);
		}

		public static string ftn()
		{
			return StringTable.CachedStrings[1041] ?? StringTable.DecodeString(1041, 19530, 20);
		}

		public static string fto()
		{
			return StringTable.CachedStrings[1042] ?? StringTable.DecodeString(1042, 19550, 10);
		}

		public static string ftp()
		{
			return StringTable.CachedStrings[1043] ?? StringTable.DecodeString(1043, 19560, 51);
		}

		public static string ftq()
		{
			return StringTable.CachedStrings[1044] ?? StringTable.DecodeString(1044, 19611, 48);
		}

		public static string ftr()
		{
			return StringTable.CachedStrings[1045] ?? StringTable.DecodeString(1045, 19659, 39);
		}

		public static string fts()
		{
			return StringTable.CachedStrings[1046] ?? StringTable.DecodeString(1046, 19698, 45);
		}

		public static string ftt()
		{
			return StringTable.CachedStrings[1047] ?? StringTable.DecodeString(1047, 19743, 14);
		}

		public static string ftu()
		{
			return StringTable.CachedStrings[1048] ?? StringTable.DecodeString(1048, 19757, 19);
		}

		public static string ftv()
		{
			// 19776 + 54 = 19830 for ftw.
			return StringTable.CachedStrings[1049] ?? StringTable.DecodeString(1049, 19776, 54);
		}

		public static string ftw()
		{
			return StringTable.CachedStrings[1050] ?? StringTable.DecodeString(1050, 19830, 6);
		}

		public static string ftx()
		{
			return StringTable.CachedStrings[1051] ?? StringTable.DecodeString(1051, 19836, 36);
		}

		public static string fty()
		{
			return StringTable.CachedStrings[1052] ?? StringTable.DecodeString(1052, 19872, 33);
		}

		public static string ftz()
		{
			return StringTable.CachedStrings[1053] ?? StringTable.DecodeString(1053, 19905, 46);
		}

		public static string fua()
		{
			return StringTable.CachedStrings[1054] ?? StringTable.DecodeString(1054, 19951, 30);
		}

		public static string fub()
		{
			return StringTable.CachedStrings[1055] ?? StringTable.DecodeString(1055, 19981, 6);
		}

		public static string fuc()
		{
			return StringTable.CachedStrings[1056] ?? StringTable.DecodeString(1056, 19987, 11);
		}

		public static string fud()
		{
			return StringTable.CachedStrings[1057] ?? StringTable.DecodeString(1057, 19998, 48);
		}

		public static string fue()
		{
			return StringTable.CachedStrings[1058] ?? StringTable.DecodeString(1058, 20046, 28);
		}

		public static string fuf()
		{
			return StringTable.CachedStrings[1059] ?? StringTable.DecodeString(1059, 20074, 24);
		}

		public static string fug()
		{
			return StringTable.CachedStrings[1060] ?? StringTable.DecodeString(1060, 20098, 15);
		}

		public static string fuh()
		{
			return StringTable.CachedStrings[1061] ?? StringTable.DecodeString(1061, 20113, 39);
		}

		public static string fui()
		{
			return StringTable.CachedStrings[1062] ?? StringTable.DecodeString(1062, 20152, 42);
		}

		public static string fuj()
		{
			return StringTable.CachedStrings[1063] ?? StringTable.DecodeString(1063, 20194, 29);
		}

		public static string fuk()
		{
			return StringTable.CachedStrings[1064] ?? StringTable.DecodeString(1064, 20223, 33);
		}

		public static string ful()
		{
			return StringTable.CachedStrings[1065] ?? StringTable.DecodeString(1065, 20256, 45);
		}

		public static string fum()
		{
			return StringTable.CachedStrings[1066] ?? StringTable.DecodeString(1066, 20301, 47);
		}

		public static string fun()
		{
			return StringTable.CachedStrings[1067] ?? StringTable.DecodeString(1067, 20348, 34);
		}

		public static string fuo()
		{
			return StringTable.CachedStrings[1068] ?? StringTable.DecodeString(1068, 20382, 8);
		}

		public static string fup()
		{
			return StringTable.CachedStrings[1069] ?? StringTable.DecodeString(1069, 20390, 8);
		}

		public static string fuq()
		{
			return StringTable.CachedStrings[1070] ?? StringTable.DecodeString(1070, 20398, 13);
		}

		public static string fur()
		{
			return StringTable.CachedStrings[1071] ?? StringTable.DecodeString(1071, 20411, 40);
		}

		public static string fus()
		{
			// 20451 + 57 = 20508 for fut.
			return StringTable.CachedStrings[1072] ?? StringTable.DecodeString(1072, 20451, 57);
		}

		public static string fut()
		{
			return StringTable.CachedStrings[1073] ?? StringTable.DecodeString(1073, 20508, 44);
		}

		public static string fuu()
		{
			// 20552 + 63 = 20615 for fuv.
			return StringTable.CachedStrings[1074] ?? StringTable.DecodeString(1074, 20552, 63);
		}

		public static string fuv()
		{
			return StringTable.CachedStrings[1075] ?? StringTable.DecodeString(1075, 20615, 41);
		}

		public static string fuw()
		{
			return StringTable.CachedStrings[1076] ?? StringTable.DecodeString(1076, 20656, 22);
		}

		public static string fux()
		{
			return StringTable.CachedStrings[1077] ?? StringTable.DecodeString(1077, 20678, 15);
		}

		public static string fuy()
		{
			return StringTable.CachedStrings[1078] ?? StringTable.DecodeString(1078, 20693, 26);
		}

		public static string fuz()
		{
			return StringTable.CachedStrings[1079] ?? StringTable.DecodeString(1079, 20719, 27);
		}

		public static string fva()
		{
			return StringTable.CachedStrings[1080] ?? StringTable.DecodeString(1080, 20746, 27);
		}

		public static string fvb()
		{
			return StringTable.CachedStrings[1081] ?? StringTable.DecodeString(1081, 20773, 29);
		}

		public static string fvc()
		{
			return StringTable.CachedStrings[1082] ?? StringTable.DecodeString(1082, 20802, 11);
		}

		public static string fvd()
		{
			return StringTable.CachedStrings[1083] ?? StringTable.DecodeString(1083, 20813, 15);
		}

		public static string fve()
		{
			return StringTable.CachedStrings[1084] ?? StringTable.DecodeString(1084, 20828, 16);
		}

		public static string fvf()
		{
			return StringTable.CachedStrings[1085] ?? StringTable.DecodeString(1085, 20844, 38);
		}

		public static string fvg()
		{
			return StringTable.CachedStrings[1086] ?? StringTable.DecodeString(1086, 20882, 7);
		}

		public static string fvh()
		{
			return StringTable.CachedStrings[1087] ?? StringTable.DecodeString(1087, 20889, 12);
		}

		public static string fvi()
		{
			return StringTable.CachedStrings[1088] ?? StringTable.DecodeString(1088, 20901, 48);
		}

		public static string fvj()
		{
			// 20949 + 55 = 21004 for fvk.
			return StringTable.CachedStrings[1089] ?? StringTable.DecodeString(1089, 20949, 55);
		}

		public static string fvk()
		{
			return StringTable.CachedStrings[1090] ?? StringTable.DecodeString(1090, 21004, 18);
		}

		public static string fvl()
		{
			return StringTable.CachedStrings[1091] ?? StringTable.DecodeString(1091, 21022, 19);
		}

		public static string fvm()
		{
			return StringTable.CachedStrings[1092] ?? StringTable.DecodeString(1092, 21041, 12);
		}

		public static string fvn()
		{
			// 21053 + 3 = 21056 for fvo.
			return StringTable.CachedStrings[1093] ?? StringTable.DecodeString(1093, 21053, 3);
		}

		public static string fvo()
		{
			return StringTable.CachedStrings[1094] ?? StringTable.DecodeString(1094, 21056, 47);
		}

		public static string fvp()
		{
			return StringTable.CachedStrings[1095] ?? StringTable.DecodeString(1095, 21103, 16);
		}

		public static string fvq()
		{
			return StringTable.CachedStrings[1096] ?? StringTable.DecodeString(1096, 21119, 28);
		}

		public static string fvr()
		{
			return StringTable.CachedStrings[1097] ?? StringTable.DecodeString(1097, 21147, 46);
		}

		public static string fvs()
		{
			return StringTable.CachedStrings[1098] ?? StringTable.DecodeString(1098, 21193, 44);
		}

		public static string fvt()
		{
			return StringTable.CachedStrings[1099] ?? StringTable.DecodeString(1099, 21237, 42);
		}

		public static string fvu()
		{
			return StringTable.CachedStrings[1100] ?? StringTable.DecodeString(1100, 21279, 51);
		}

		public static string fvv()
		{
			return StringTable.CachedStrings[1101] ?? StringTable.DecodeString(1101, 21330, 35);
		}

		public static string fvw()
		{
			return StringTable.CachedStrings[1102] ?? StringTable.DecodeString(1102, 21365, 11);
		}

		public static string fvx()
		{
			return StringTable.CachedStrings[1103] ?? StringTable.DecodeString(1103, 21376, 13);
		}

		public static string fvy()
		{
			return StringTable.CachedStrings[1104] ?? StringTable.DecodeString(1104, 21389, 49);
		}

		public static string fvz()
		{
			return StringTable.CachedStrings[1105] ?? StringTable.DecodeString(1105, 21438, 16);
		}

		public static string fwa()
		{
			// 21454 + 34 = 21488, which is fwb's second argument.
			return StringTable.CachedStrings[1106] ?? StringTable.DecodeString(1106, 21454, 34);
		}

		/// <summary>
		/// Slot 1107 is the highest index used here, so CachedStrings must accept every index from
		/// 744 up to 1107 for these accessors to work.
		/// </summary>
		public static string fwb()
		{
			// 21488 + 24 = 21512 ends the chain. An accessor appended after this one would keep
			// the pattern by taking slot 1108 and second argument 21512.
			return StringTable.CachedStrings[1107] ?? StringTable.DecodeString(1107, 21488, 24);
		}
	}
}
