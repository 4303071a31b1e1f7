using System.Collections.Generic;
using System.Linq;
using System.Text;
using bambino.common.app;
using bambino.repository;

namespace bambino.tests {

	/// <summary>
	/// Big-endian bytes as the route data holds them.
	/// </summary>
	internal class Bytes {

		private List<byte> m_bytes = new List<byte>();

		public int size() {
			return m_bytes.Count;
		}

		public Bytes u8(params int[] values) {
			foreach (int value in values) {
				m_bytes.Add((byte)value);
			}
			return this;
		}

		public Bytes u16(params int[] values) {
			foreach (int value in values) {
				u8(value >> 8, value);
			}
			return this;
		}

		public Bytes u24(params int[] values) {
			foreach (int value in values) {
				u8(value >> 16, value >> 8, value);
			}
			return this;
		}

		public Bytes u32(params int[] values) {
			foreach (int value in values) {
				u8(value >> 24, value >> 16, value >> 8, value);
			}
			return this;
		}

		/// <summary>
		/// The string form: a u16 byte count, then UTF-8.
		/// </summary>
		public Bytes text(string value) {
			byte[] utf = Encoding.UTF8.GetBytes(value);
			u16(utf.Length);
			m_bytes.AddRange(utf);
			return this;
		}

		public Bytes add(IEnumerable<Bytes> parts) {
			foreach (Bytes part in parts) {
				m_bytes.AddRange(part.m_bytes);
			}
			return this;
		}

		public sbyte[] toSbytes() {
			return m_bytes.Select(b => (sbyte)b).ToArray();
		}
	}

	/// <summary>
	/// The application's temporary files, kept in memory; counts what goes out and comes back.
	/// </summary>
	internal class MemoryTmpFileManager : ITmpFileManager {

		public Dictionary<string, sbyte[]> m_files = new Dictionary<string, sbyte[]>();
		public int m_reads;

		public sbyte[] read(string name) {
			m_reads++;
			return m_files.TryGetValue(name, out sbyte[] data) ? (sbyte[])data.Clone() : null;
		}

		public bool write(string name, sbyte[] data, int offset, int length) {
			m_files[name] = data.Skip(offset).Take(length).ToArray();
			return true;
		}

		public void reset() {
			m_files.Clear();
		}
	}

	/// <summary>
	/// A route as ../shared/route-format.md lays it out, to be handed to putData: the header, the
	/// segment chunks and the POIs.
	/// </summary>
	internal class RouteData {

		public const int MAP_MIN_ID = 100;

		public int m_origin = 1, m_originPosition = 5;
		public int m_dest1 = 4, m_destPosition1 = 15, m_dest2 = -4, m_destPosition2 = 7;
		public List<Bytes> m_nav = new List<Bytes>();       // navigation segments from id 1
		public List<Bytes> m_map = new List<Bytes>();       // map segments from MAP_MIN_ID
		public Bytes m_namesLookup = new Bytes(), m_names = new Bytes(), m_shields = new Bytes();
		public List<Bytes> m_traffic = new List<Bytes>(), m_cams = new List<Bytes>();
		public List<int[]> m_sounds = new List<int[]>();
		public int[] m_name2Sound = new int[0];
		public Bytes m_quadTree = new Bytes();
		public int m_quadTreeDepth = 1;
		public Bytes m_pois = new Bytes();

		public static readonly TheoryData<string> KINDS = new TheoryData<string> { "binary", "chunked", "paged" };

		/// <summary>
		/// A repository of the kind: chunked with pages that the sample route fills more than one
		/// of, paged over tmpFiles.
		/// </summary>
		public static ABinaryRepository create(string kind, ITmpFileManager tmpFiles = null) {
			switch (kind) {
				case "chunked":
					return new ChunkedBinaryRepository(64);
				case "paged":
					return new PagedBinaryRepository(tmpFiles ?? new MemoryTmpFileManager());
				default:
					return new BinaryRepository();
			}
		}

		/// <summary>
		/// A navigation segment record: its start, the deltas to its further points, the z-levels
		/// (none for null), then the direction blocks of the positive and the negative link.
		/// </summary>
		public static Bytes navSegment(int x, int y, int info, int namesOffset, int[] deltas, int[] zLevels, Bytes positive, Bytes negative) {
			Bytes seg = new Bytes().u24(x, y).u8(info | (zLevels != null ? 1 : 0)).u16(namesOffset, deltas.Length / 2).u8(deltas);
			for (int i = 0; zLevels != null && i < zLevels.Length; i += 2) {
				seg.u8(zLevels[i] | (i + 1 < zLevels.Length ? zLevels[i + 1] << 4 : 0));
			}
			return seg.add(new[] { positive, negative });
		}

		public static sbyte[] bytes(params int[] values) {
			return values.Select(b => (sbyte)b).ToArray();
		}

		private static int size(List<Bytes> parts, int first, int count) {
			return parts.Skip(first).Take(count).Sum(part => part.size());
		}

		public sbyte[] header() {
			Bytes name2Sound = new Bytes().u16(m_name2Sound);
			return new Bytes().u32(0, 1000, 2000, 3000).u8(0x10)
				.u16(m_origin).u32(m_originPosition).u16(m_dest1).u32(m_destPosition1).u16(m_dest2).u32(m_destPosition2)
				.u8(0x01)                                             // destination side 0, right-hand driving
				.u32(size(m_nav, 0, m_nav.Count)).u16(m_nav.Count)
				.u32(size(m_map, 0, m_map.Count)).u16(MAP_MIN_ID, m_map.Count)
				.u16(m_namesLookup.size(), m_names.size(), m_shields.size(), m_traffic.Count, m_cams.Count)
				.u32(30)                                              // seconds since the traffic update
				.u32(0, 0, 2048, 2048).u8(m_quadTreeDepth).u32(m_quadTree.size())
				.u16(m_sounds.Count).u32(m_sounds.Sum(sound => sound.Length))
				.u16(name2Sound.size()).add(new[] { name2Sound }).toSbytes();
		}

		/// <summary>
		/// A segment chunk with the segments, events, cameras and sounds of the ranges given, the
		/// names, lookup and shields when withNames, and the quad tree bytes from qtOffset on.
		/// </summary>
		public sbyte[] chunk((int first, int count) nav, (int first, int count) map = default, bool withNames = false,
				(int first, int count) traffic = default, (int first, int count) cams = default,
				(int first, int count) sounds = default, int qtOffset = 0, int qtSize = 0) {
			sbyte[] tree = m_quadTree.toSbytes().Skip(qtOffset).Take(qtSize).ToArray();
			Bytes chunk = new Bytes().u16(nav.first + 1, nav.count, map.count > 0 ? MAP_MIN_ID + map.first : 0xFFFF, map.count)
				.u32(size(m_nav, 0, nav.first)).u16(size(m_nav, nav.first, nav.count))
				.u32(size(m_map, 0, map.first)).u16(size(m_map, map.first, map.count));
			Bytes[] names = withNames ? new[] { m_namesLookup, m_names, m_shields } : new Bytes[0];
			chunk.u16(0, withNames ? m_names.size() : 0, 0, withNames ? m_namesLookup.size() : 0, 0, withNames ? m_shields.size() : 0)
				.u32(size(m_traffic, traffic.first, traffic.count), size(m_cams, cams.first, cams.count))
				.u16(sounds.count).u8(tree.Length > 0 ? 1 : 0);
			if (tree.Length > 0) {
				chunk.u24(qtOffset).u8(tree.Length).u8(tree.Select(b => (int)b).ToArray());
			}
			for (int i = 0; i < nav.count; i++) {
				chunk.u24(size(m_nav, 0, nav.first + i));
			}
			for (int i = 0; i < map.count; i++) {
				chunk.u24(size(m_map, 0, map.first + i));
			}
			chunk.add(m_nav.Skip(nav.first).Take(nav.count)).add(m_map.Skip(map.first).Take(map.count)).add(names)
				.add(m_traffic.Skip(traffic.first).Take(traffic.count)).add(m_cams.Skip(cams.first).Take(cams.count));
			for (int i = sounds.first; i < sounds.first + sounds.count; i++) {
				chunk.u16(i).u32(m_sounds[i].Length).u8(m_sounds[i]);
			}
			return chunk.toSbytes();
		}

		/// <summary>
		/// Hands the header, the chunks and the POIs to the repository; the codes that it returns.
		/// </summary>
		public int[] load(ABinaryRepository repository, params sbyte[][] chunks) {
			List<int> codes = new List<int> { repository.putData(1, header()) };
			codes.AddRange(chunks.Select(chunk => repository.putData(2, chunk)));
			codes.Add(repository.putData(4, m_pois.toSbytes()));
			return codes.ToArray();
		}

		/// <summary>
		/// The sample route in two chunks.
		/// </summary>
		public int[] load(ABinaryRepository repository) {
			return load(repository,
				chunk((0, 2), withNames: true, traffic: (0, 1), cams: (0, 1), sounds: (0, 1), qtOffset: 0, qtSize: 30),
				chunk((2, 2), map: (0, 2), traffic: (1, 1), cams: (1, 1), sounds: (1, 1), qtOffset: 30, qtSize: 100));
		}

		/// <summary>
		/// The sample route, driven 1, 2, -3, 4 to the destination on link 4 (or -4), the distance
		/// factor 1 doubling each distance:
		/// segment 1 has three points with z-levels and two names, the first with a shield and a
		/// suffix; link 1 leads on to 2 (and to 3, not accessible) with an instruction, link -1 to
		/// -2; link 2 to -3; link -3 to 4 with a roundabout instruction; map segment 100 is a
		/// connector to 101 and a roundabout (link -100 to -101); 101 is a plain map segment.
		/// The quad tree's four leaves: top left empty; top right (leaf 2) crossed by 4, with the map
		/// segments and POIs 0 and 1; bottom left (leaf 1) with 1, crossed by 2; bottom right (leaf
		/// 3) with 3, crossed by 2 and 4, and POI 2.
		/// </summary>
		public static RouteData sample() {
			RouteData route = new RouteData();
			route.m_nav.Add(navSegment(1000, 1000, 0x26, 0, new[] { 10, 0, 10, 10 }, new[] { 1, 2, 3 },
				new Bytes().u8(0x13, 0x06, 0x43).u16(0x25A3).u8(0x0D).u16(2, 3).u8(0x07).u16(300, 60),
				new Bytes().u8(0x08, 0xF8).u16(-2).u8(0x03)));
			route.m_nav.Add(navSegment(1020, 1010, 0x04, 5, new[] { 20, 0 }, null,
				new Bytes().u8(0x0A, 0x04, 0x00).u16(-3).u8(0x03).u16(200, 40),
				new Bytes().u8(0x00, 0xF8)));
			route.m_nav.Add(navSegment(1060, 1020, 0x04, 5, new[] { -20, -10 }, null,
				new Bytes().u8(0x00, 0xF8),
				new Bytes().u8(0x0A, 0x04, 0x0D).u16(0x02D5, 0x5A12).u16(4).u8(0x01).u16(100, 20)));
			route.m_nav.Add(navSegment(1040, 1010, 0x04, 5, new[] { 0, 30 }, null,
				new Bytes().u8(0x02, 0xFC, 0x00).u16(30, 5),
				new Bytes().u8(0x00, 0xF8, 0x00)));
			route.m_map.Add(new Bytes().u24(1100, 1100).u8(0x42).u8(0xC0, 0x01).u8(30, 40).u16(101, -101));
			route.m_map.Add(new Bytes().u24(1130, 1140).u8(0x0C).u8(0x00, 0x01).u8(10, 0));

			route.m_namesLookup.u8(2).u16(0, 9).u8(1).u16(24);
			route.m_names.u8(0x15, 0x03).u16(0).u8(7).text("A1")     // text at 5
				.u8(0x20).text("Hauptstraße")                          // from 9, text at 10
				.u8(0x30).text("Ring");                                // from 24, text at 25
			route.m_shields.u8(1, 2, 3, 4);
			route.m_sounds.Add(new[] { 10, 11, 12 });
			route.m_sounds.Add(new[] { 20, 21 });
			route.m_name2Sound = new[] { 5, 0, 25, 1 };

			route.m_traffic.Add(new Bytes().u16(1, 2, -3, 200, 150).u8(3).text(" Stau ").u16(1, 120, 300).u32(2));
			route.m_traffic.Add(new Bytes().u16(2, -3, 4, 90, 40).u8(5).text("Baustelle").u16(0, 30, 30).u32(1));
			route.m_cams.Add(new Bytes().u16(7, 2, 180, 50).u8(50, 1).u16(3));
			route.m_cams.Add(new Bytes().u16(8, 4, 20, 30).u8(30, 2).u16(3));

			Bytes leaf2 = new Bytes().u8(0x17).u16(2).u8(1).u16(1, 0, 0, 0, MAP_MIN_ID, 2, 4);
			Bytes leaf1 = new Bytes().u8(0x1B).u16(1).u8(1).u16(1, 0, 1, 1, 0, 0, 2);
			Bytes leaf3 = new Bytes().u8(0x1F).u16(3).u8(1).u16(2, 0, 3, 1, 0, 0, 2, 4);
			route.m_quadTree.u8(0x00).u24(1 + leaf2.size() + leaf1.size() + leaf3.size())
				.u8(0x12).add(new[] { leaf2, leaf1, leaf3 });
			route.m_quadTreeDepth = 2;

			route.m_pois.u16(2, 3).u16(2, 0, 3, 16).u24(1110, 1120).u16(1).u24(1120, 1130).u16(0).u24(1050, 1000).u16(0);
			return route;
		}

		/// <summary>
		/// A chain of count navigation segments, link i leading on to link i + 1 and the last
		/// the destination, with no names, quad tree, events or sounds.
		/// </summary>
		public static RouteData chain(int count) {
			RouteData route = new RouteData { m_dest1 = count, m_dest2 = 0 };
			for (int i = 1; i <= count; i++) {
				Bytes positive = i < count
					? new Bytes().u8(0x08, 0x04, 0x00).u16(i + 1).u8(0x03).u16(count - i + 1, 0)
					: new Bytes().u8(0x00, 0xFC, 0x00).u16(1, 0);
				route.m_nav.Add(navSegment(100 * i, 0, 0, 0, new[] { 100, 0 }, null, positive, new Bytes().u8(0x00, 0xF8)));
			}
			route.m_namesLookup.u8(0);
			route.m_pois.u16(0, 0);
			return route;
		}
	}
}
