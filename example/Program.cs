/*
 * Splits a file into typed records and loads them in order into the repository kind named by the
 * first argument. It then prints what the repository reads back: header fields, the route walked
 * from the origin link, traffic events, cameras, sounds and a search over the quad tree's box.
 * Records are parsed before the repository is made because the chunked kind takes its page size
 * from them. An unreadable file returns 1 before any repository exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using bambino.common.repository;
using bambino.repository;

namespace bambino.example {

	/// <summary>
	/// Plays the navigation application: loads a route file into a repository of the kind asked
	/// for and prints what an application reads back.
	/// </summary>
	public static class Program {

		public static int Main(string[] args) {
			// Either argument may be left out; any kind other than chunked or paged gives a
			// BinaryRepository.
			string kind = args.Length > 0 ? args[0] : "binary";
			string file = args.Length > 1 ? args[1] : "example/route.bin";
			byte[] data;
			try {
				data = File.ReadAllBytes(file);
			} catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) {
				Console.Error.WriteLine("Cannot read the route file " + file + ": " + e.Message);
				return 1;
			}

			// records: type u8, length u32 big-endian, that many bytes
			List<(int type, sbyte[] data)> records = new List<(int type, sbyte[] data)>();
			// Each step moves past the record just added: a type 1 record of 3 bytes at offset 0
			// puts the next one at 8. A tail shorter than the 5-byte prefix is ignored.
			for (int offset = 0; offset + 5 <= data.Length; offset += 5 + records[^1].data.Length) {
				int length = (data[offset + 1] << 24) | (data[offset + 2] << 16) | (data[offset + 3] << 8) | data[offset + 4];
				records.Add((data[offset], (sbyte[])(Array)data[(offset + 5)..(offset + 5 + length)]));
			}

			// chunked: pages as large as the largest navigation block of a chunk, so that a route of
			// several chunks fills more than one page
			int pageSize = records.Where(r => r.type == 2).Select(r => ((r.data[12] & 0xFF) << 8) | (r.data[13] & 0xFF)).DefaultIfEmpty(1).Max();
			// Only the chunked kind uses pageSize, the largest u16 at bytes 12-13 of a type-2
			// record, which in RouteData.chunk's layout is the byte size of the chunk's navigation
			// segments; with no type-2 record it is 1.
			ABinaryRepository repository = kind == "chunked" ? new ChunkedBinaryRepository(pageSize)
				: kind == "paged" ? new PagedBinaryRepository(new FileTmpFileManager())
				: (ABinaryRepository)new BinaryRepository();
			repository.init(16 * 1024 * 1024, false);
			foreach ((int type, sbyte[] record) in records) {
				Console.WriteLine("putData type " + type + ": " + repository.putData(type, record));
			}

			Console.WriteLine("reference point " + repository.getRefPointLon() + ", " + repository.getRefPointLat()
				+ "; origin link " + repository.getOriginLinkID() + " at " + repository.getOriginLinkPosition()
				+ "; destination links " + repository.getDestinationLinkID1() + " at " + repository.getDestinationPositionOnLink1()
				+ ", " + repository.getDestinationLinkID2() + " at " + repository.getDestinationPositionOnLink2()
				+ "; " + (repository.isRightDrivingSide() ? "right" : "left") + "-hand driving");

			Segment segment = new Segment();
			int link = repository.getOriginLinkID();
			// The walk ends at link 0, when fillSegmentWithNames returns anything but 1, or after
			// getMaxSegmentID steps, which bounds it even if the next links form a loop.
			for (int step = 0; link != 0 && step < repository.getMaxSegmentID(); step++, link = repository.getNextLink(link)) {
				if (repository.fillSegmentWithNames(link, segment) != 1) {
					Console.WriteLine("link " + link + ": not loaded");
					break;
				}
				// The label is the text at the first name's m_nameOffset; a segment with no names
				// prints an empty label.
				string name = segment.m_numNames > 0 ? new string(repository.getSegLabel(segment.m_names[0].m_nameOffset)) : "";
				int last = segment.m_nPoints - 1;
				Console.WriteLine("link " + link + " \"" + name + "\": " + segment.m_nPoints + " points, ("
					+ segment.m_xPoints[0] + ", " + segment.m_yPoints[0] + ") to (" + segment.m_xPoints[last] + ", " + segment.m_yPoints[last]
					+ "), " + repository.getLinkDistToDest(link) + " to the destination, length " + repository.getRouteLinkLength(link));
			}

			for (int i = 0; i < repository.getCurrentTrafficEventsModel().getSize(); i++) {
				TrafficEvent traffic = (TrafficEvent)repository.getCurrentTrafficEventsModel().getItemAt(i);
				Console.WriteLine("traffic " + traffic.m_eventID + " \"" + traffic.m_description + "\": links " + traffic.m_firstLinkID
					+ " to " + traffic.m_lastLinkID + ", " + traffic.m_startDistToDest + " to " + traffic.m_endDistToDest
					+ " before the destination, delay " + traffic.m_delay);
			}
			foreach (SpeedCamEvent camera in repository.getSpeedCamArrayByRange(int.MaxValue, 0) ?? new SpeedCamEvent[0]) {
				Console.WriteLine("speed camera " + camera.m_eventID + ": link " + camera.m_linkID + ", " + camera.m_distToDest
					+ " before the destination, limit " + camera.m_speedLimit);
			}
			Console.WriteLine("sounds: " + repository.getNumSounds());

			// The search box is the quad tree's whole extent, and search type 2 collects map
			// segments as well as navigation ones.
			AClipData clip = repository.createClipData();
			(clip.m_x1, clip.m_y1, clip.m_x2, clip.m_y2, clip.m_searchType) =
				(repository.m_quadTreeX1, repository.m_quadTreeY1, repository.m_quadTreeX2, repository.m_quadTreeY2, 2);
			// findSegments returns how many ids it found, and only that many leading entries of
			// m_obj are printed.
			int segments = repository.findSegments(clip);
			Console.WriteLine("segments in the quad tree's box: " + string.Join(", ", (clip.m_obj ?? new int[0])[..segments]));
			// findPois runs on the same clip, so from here m_obj holds POI ids, which fillVPoi
			// reads into one reused VPoi.
			int pois = repository.findPois(clip);
			VPoi poi = new VPoi();
			for (int i = 0; i < pois; i++) {
				repository.fillVPoi(clip.m_obj[i], poi);
				Console.WriteLine("POI " + clip.m_obj[i] + ": (" + poi.m_x + ", " + poi.m_y + "), sound " + poi.m_soundRef);
			}

			repository.clear(true);
			return 0;
		}
	}
}
