/*
 * Runs each repository kind through the same sample route and checks what an application reads
 * back: segments with their names, links in both directions, the route from origin to destination,
 * map and POI search, traffic events, speed cameras, sounds, copies and size limits. Most tests
 * are theories over RouteData.KINDS, so every kind must give identical answers. The small helpers
 * load the sample, read a name's text and walk the route. Repositories are built fresh in each
 * test and filled through putData or RouteData.load before any reads.
 */
using System;
using System.Linq;
using bambino.common.repository;
using bambino.repository;

namespace bambino.tests {

	/// <summary>
	/// The repository's jobs, on the sample route of RouteData as an application hands it over.
	/// </summary>
	public class RepositoryJobTests {

		/// <summary>
		/// Returns a repository of the given kind holding the whole sample route, and fails the
		/// test unless every chunk was accepted with code 1.
		/// </summary>
		private static ABinaryRepository loaded(string kind) {
			ABinaryRepository repository = RouteData.create(kind);
			Assert.All(RouteData.sample().load(repository), code => Assert.Equal(1, code));
			return repository;
		}

		/// <summary>
		/// Reads the text of name number name of a filled segment, going through the name's
		/// m_nameOffset into the repository's label table.
		/// </summary>
		private static string label(ABinaryRepository repository, Segment segment, int name) {
			return new string(repository.getSegLabel(segment.m_names[name].m_nameOffset));
		}

		/// <summary>
		/// Walks five links from the origin by following getNextLink; on the sample this gives 1,
		/// 2, -3, 4 and then 0 after the destination link.
		/// </summary>
		private static int[] route(ABinaryRepository repository) {
			int[] links = new int[5];
			links[0] = repository.getOriginLinkID();
			for (int i = 1; i < links.Length; i++) {
				links[i] = repository.getNextLink(links[i - 1]);
			}
			return links;
		}

		[Theory, MemberData(nameof(RouteData.KINDS), MemberType = typeof(RouteData))]
		public void loadRouteAndItsCodes(string kind) {
			RouteData route = RouteData.sample();
			ABinaryRepository repository = RouteData.create(kind);
			// Before any header is put, a chunk of type 2 and POI data of type 4 are both refused
			// with -4, and no route exists.
			Assert.Equal(-4, repository.putData(2, route.chunk((0, 2))));
			Assert.Equal(-4, repository.putData(4, route.m_pois.toSbytes()));
			Assert.False(repository.hasRoute());

			// The normal load sequence gives one code of 1 per chunk, four in all, and only then
			// does hasRoute turn true.
			Assert.Equal(new[] { 1, 1, 1, 1 }, route.load(repository));
			Assert.True(repository.hasRoute());
			// Once loaded, a second header gets -5, a type 3 block gets -4 and an unknown type 7
			// gets -2, while the route still ends at segment 4.
			Assert.Equal(-5, repository.putData(1, route.header()));
			Assert.Equal(-4, repository.putData(3, new sbyte[4]));
			Assert.Equal(-2, repository.putData(7, new sbyte[4]));
			Assert.Equal(4, repository.getLastSegmentID());
		}

		[Theory, MemberData(nameof(RouteData.KINDS), MemberType = typeof(RouteData))]
		public void readSegmentsWithTheirNames(string kind) {
			ABinaryRepository repository = loaded(kind);
			Segment segment = new Segment();

			// Segment 1 is a route segment with three points; the z levels and both names are read
			// into the same Segment object.
			Assert.Equal(1, repository.fillSegmentWithNames(1, segment));
			Assert.True(segment.m_typeNavigation);
			Assert.Equal(new[] { 1000, 1010, 1020 }, segment.m_xPoints.Take(segment.m_nPoints));
			Assert.Equal(new[] { 1000, 1000, 1010 }, segment.m_yPoints.Take(segment.m_nPoints));
			Assert.Equal(new[] { 1, 2, 3 }, segment.m_zLevels.Take(3));
			Assert.Equal((3, 2), (segment.m_roadType, segment.m_visualType));
			Assert.Equal(2, segment.m_numNames);
			Assert.Equal((1, 2, 0, 7), (segment.m_names[0].m_type, segment.m_names[0].m_direction, segment.m_names[0].m_shieldOffset, segment.m_names[0].m_suffix));
			Assert.Equal("A1", label(repository, segment, 0));
			Assert.Equal(2, segment.m_names[1].m_type);
			Assert.Equal("Hauptstraße", label(repository, segment, 1));

			// the same objects again: nothing of segment 1 stays
			Assert.Equal(1, repository.fillSegmentWithNames(-2, segment));
			// Reading ID -2 gives segment 2, so the sign is dropped for segments, and the zero z
			// levels and shield offset -1 show that fields from segment 1 were overwritten rather
			// than left behind.
			Assert.Equal(2, segment.m_rID);
			Assert.Equal(new[] { 0, 0, 0 }, segment.m_zLevels.Take(3));
			Assert.Equal((3, -1, 0), (segment.m_names[0].m_type, segment.m_names[0].m_shieldOffset, segment.m_names[0].m_suffix));
			Assert.Equal("Ring", label(repository, segment, 0));

			// Segment 100 is a map segment off the route: not navigation, two points and no names.
			Assert.Equal(1, repository.fillSegmentWithNames(100, segment));
			Assert.False(segment.m_typeNavigation);
			Assert.Equal((2, 0), (segment.m_nPoints, segment.m_numNames));
			Assert.Equal((1130, 1140), (segment.m_xPoints[1], segment.m_yPoints[1]));

			// The single-field getters must agree with what fillSegmentWithNames put into the
			// Segment, for segment 1 and for map segment 100.
			Assert.Equal((3, 2, 3), (repository.getSegmentRoadType(1), repository.getSegmentVisualType(1), repository.getSegmentNumPoints(1)));
			Assert.Equal((1000, 1000, 1020, 1010), (repository.getSegmentFirstX(1), repository.getSegmentFirstY(1), repository.getSegmentLastX(1), repository.getSegmentLastY(1)));
			Assert.Equal((1, 4, 2), (repository.getSegmentRoadType(100), repository.getSegmentVisualType(100), repository.getSegmentNumPoints(100)));
			Assert.Equal((1130, 1140), (repository.getSegmentLastX(100), repository.getSegmentLastY(100)));
			// Route segments run from 1 to 4 and map segments from 100 to 101, so 5 and 102 are
			// unknown and fillSegment on 5 returns -3.
			Assert.True(repository.isSegmentAvailable(3) && repository.isSegmentAvailable(101));
			Assert.False(repository.isSegmentAvailable(5) || repository.isSegmentAvailable(102));
			Assert.Equal(-3, repository.fillSegment(5, segment));
		}

		[Theory, MemberData(nameof(RouteData.KINDS), MemberType = typeof(RouteData))]
		public void fillLinksBothWays(string kind) {
			ABinaryRepository repository = loaded(kind);
			Link link = new Link();

			// Link 1 in its forward direction has three successors, with successor 3 not
			// accessible, and it carries its instruction block.
			Assert.Equal(1, repository.fillLink(1, link));
			Assert.Equal(new[] { 2, 3, -1 }, link.m_successors.Take(link.m_numSuccessors));
			Assert.Equal(new[] { true, false, true }, link.m_isAccessible.Take(3));
			Assert.All(link.m_isPhysicallyConnected.Take(3), Assert.True);
			Assert.Equal((2, 600, 60), (link.m_nextLink, link.m_distanceToDestination, link.m_timeToDestination));
			Assert.True(link.m_enforceInstruction && link.m_isBestRoute && link.m_isFullLink && !link.m_isBorder);
			Assert.True(link.m_ibHasInstruction && link.m_ibHasLeftSuccessor && link.m_ibHasRoadChanged);
			Assert.Equal((1, 2, 16, 90, 2, 3, 1), (link.m_ibJunctionType, link.m_ibRoadTypes, link.m_ibDirection, link.m_ibJunctionAngle,
				link.m_ibVisibilityLevel, link.m_ibNumParticipantLinks, link.m_ibBifurcationType));

			// Link -1 is link 1 driven backwards: different successors, not on the route (next
			// link 0, distance -1) and no instruction.
			Assert.Equal(1, repository.fillLink(-1, link));
			Assert.Equal(new[] { -2, 1 }, link.m_successors.Take(link.m_numSuccessors));
			Assert.Equal(new[] { true, false }, link.m_isAccessible.Take(2));
			Assert.Equal((0, -1, false, false), (link.m_nextLink, link.m_distanceToDestination, link.m_isNavigable, link.m_ibHasInstruction));

			// Link -3 is on the route in its negative direction, leads to link 4 and is 200 from
			// the destination.
			Assert.Equal(1, repository.fillLink(-3, link));
			Assert.Equal((4, 200, 20), (link.m_nextLink, link.m_distanceToDestination, link.m_timeToDestination));
			Assert.Equal((2, 5, 45, 3, 4, 180), (link.m_ibJunctionType, link.m_ibDirection, link.m_ibJunctionAngle,
				link.m_ibVisibilityLevel, link.m_ibNumParticipantLinks, link.m_ibRoundaboutAngle));
			Assert.True(link.m_ibHasRightSuccessor);
			Assert.False(link.m_isAccessible[0]);

			// Link 4 is the destination link: no next link, 60 left to go and not a full link.
			Assert.Equal(1, repository.fillLink(4, link));
			Assert.Equal((0, 60, false), (link.m_nextLink, link.m_distanceToDestination, link.m_isFullLink));
			Assert.Equal(new[] { -4 }, link.m_successors.Take(link.m_numSuccessors));

			// Map links are chained by sign as well: 100 leads to 101 and -100 to -101, while 101
			// ends the chain with no successors; the unknown ID 7 gives -3.
			Assert.Equal(1, repository.fillLink(100, link));
			Assert.Equal((101, 1, -1, false), (link.m_nextLink, (int)link.m_numSuccessors, link.m_distanceToDestination, link.m_typeNavigation));
			Assert.Equal(1, repository.fillLink(-100, link));
			Assert.Equal(-101, link.m_nextLink);
			Assert.Equal(1, repository.fillLink(101, link));
			Assert.Equal((0, 0), (link.m_nextLink, (int)link.m_numSuccessors));
			Assert.Equal(-3, repository.fillLink(7, link));
		}

		[Theory, MemberData(nameof(RouteData.KINDS), MemberType = typeof(RouteData))]
		public void followTheRouteToTheDestination(string kind) {
			ABinaryRepository repository = loaded(kind);

			Assert.Equal(new[] { 1, 2, -3, 4, 0 }, route(repository));
			int[] successors = new int[33];
			// Only accessible successors are counted, and an inaccessible one leaves 0 in its
			// slot: link 1 has 2, 3 and -1 with 3 not accessible, so the array is 2, 0, -1.
			Assert.Equal(3, repository.getAccessibleSuccessors(1, successors));
			Assert.Equal(new[] { 2, 0, -1 }, successors.Take(3));
			Assert.Equal(2, repository.getAccessibleSuccessors(-3, successors));
			Assert.Equal(new[] { 0, 3 }, successors.Take(2));
			// Route links give their distance to the destination, while link 3 (the wrong
			// direction of -3) and map link 100 give -1.
			Assert.Equal((400, 200, -1, -1), (repository.getLinkDistToDest(2), repository.getLinkDistToDest(-3),
				repository.getLinkDistToDest(3), repository.getLinkDistToDest(100)));

			// a destination link, links before another, a link off the route, a map link both ways
			Assert.Equal((60, 200, 140, 22), (repository.getRouteLinkLength(4), repository.getRouteLinkLength(1),
				repository.getRouteLinkLength(-3), repository.getRouteLinkLength(3)));
			// For a map link, the route link length matches calcSegmentLength on the opposite
			// direction.
			Assert.Equal((50, 50), (repository.getRouteLinkLength(100), repository.calcSegmentLength(-100)));

			// The origin position is expected to be 5 on the sample route.
			Assert.Equal(5, repository.getOriginLinkPosition());
			// Only the destination link gives a nonzero position, and that position differs
			// between its two directions.
			Assert.Equal((15, 7, 0), (repository.checkDestinationPositionOnLink(4), repository.checkDestinationPositionOnLink(-4),
				repository.checkDestinationPositionOnLink(2)));
			// Only link 4 and its reverse are tested here, and they give sides 0 and 2; the sample
			// route is set for right-hand driving.
			Assert.Equal((0, 2), (repository.getDriverDestinationSide(4), repository.getDriverDestinationSide(-4)));
			Assert.True(repository.isRightDrivingSide());
		}

		[Fact]
		public void originOnANegativeLinkCountsFromItsEnd() {
			RouteData route = RouteData.sample();
			// The origin is moved onto link -3 at position 40; that link's route length is 140, so
			// counting from its end gives 140 − 40 = 100.
			route.m_origin = -3;
			route.m_originPosition = 40;
			BinaryRepository repository = new BinaryRepository();
			route.load(repository);
			Assert.Equal(100, repository.getOriginLinkPosition());
		}

		[Theory, MemberData(nameof(RouteData.KINDS), MemberType = typeof(RouteData))]
		public void searchTheMap(string kind) {
			ABinaryRepository repository = loaded(kind);
			AClipData clip = repository.createClipData();
			// A window from 0 to 2048 with the default search type finds only the four route
			// segments, in ID order.
			clip.m_x2 = clip.m_y2 = 2048;
			Assert.Equal(4, repository.findSegments(clip));
			Assert.Equal(new[] { 1, 2, 3, 4 }, clip.m_obj.Take(4));

			clip = repository.createClipData();
			(clip.m_x1, clip.m_y1, clip.m_x2, clip.m_y2, clip.m_searchType, clip.m_fillFlags) = (1100, 1100, 1200, 1200, 2, 1);
			Assert.Equal(2, repository.findSegments(clip));
			Assert.Equal(new[] { 100, 101 }, clip.m_obj.Take(2));
			Assert.Equal(new[] { 0x71, 0x36 }, clip.m_flags.Take(2));

			clip = repository.createClipData();
			(clip.m_x1, clip.m_y1, clip.m_x2, clip.m_y2, clip.m_searchType) = (1100, 1100, 1200, 1200, 2);
			// Without m_fillFlags, m_flags holds 500 and 200 for the same two segments.
			Assert.Equal(2, repository.findSegments(clip));
			Assert.Equal(new[] { 500, 200 }, clip.m_flags.Take(2));

			clip = repository.createClipData();
			(clip.m_x1, clip.m_y1, clip.m_x2, clip.m_y2, clip.m_searchType) = (0, 1500, 100, 1600, 2);
			// A box with nothing in it finds nothing, and so does a box whose x1 is greater than
			// x2; the POI search gives 0 on that box too.
			Assert.Equal(0, repository.findSegments(clip));
			(clip.m_x1, clip.m_x2) = (100, 0);
			Assert.Equal(0, repository.findSegments(clip));
			Assert.Equal(0, repository.findPois(clip));

			clip = repository.createClipData();
			clip.m_x2 = clip.m_y2 = 2048;
			// The three POIs are numbered 0 to 2; fillVPoi copies position and sound reference,
			// and index 3 gives -1.
			Assert.Equal(3, repository.findPois(clip));
			Assert.Equal(new[] { 0, 1, 2 }, clip.m_obj.Take(3));
			VPoi poi = new VPoi();
			Assert.Equal(1, repository.fillVPoi(clip.m_obj[1], poi));
			Assert.Equal((1120, 1130, 0), (poi.m_x, poi.m_y, poi.m_soundRef));
			Assert.Equal(1, repository.fillVPoi(0, poi));
			Assert.Equal((1110, 1120, 1), (poi.m_x, poi.m_y, poi.m_soundRef));
			Assert.Equal(-1, repository.fillVPoi(3, poi));
		}

		[Fact]
		public void trafficEventsFollowTheDistanceToTheDestination() {
			ABinaryRepository repository = loaded("binary");
			// Reads the event IDs in the current traffic model in order, asking the repository for
			// the model again for each item.
			Func<int[]> current = () => Enumerable.Range(0, repository.getCurrentTrafficEventsModel().getSize())
				.Select(i => ((TrafficEvent)repository.getCurrentTrafficEventsModel().getItemAt(i)).m_eventID).ToArray();
			Assert.Equal(new[] { 1, 2 }, current());

			// Updating to distance 250 drops event 1, which ends at 300; going back up to 300 with
			// update does not bring it back, and at 60 event 2, ending at 80, is gone too.
			repository.updateCurrentTrafficEventsModel(250);
			Assert.Equal(new[] { 2 }, current());
			repository.updateCurrentTrafficEventsModel(300);
			Assert.Equal(new[] { 2 }, current());
			repository.updateCurrentTrafficEventsModel(60);
			Assert.Empty(current());
			// Reset rebuilds the list from scratch: at 350 both events return, and at 100 only
			// event 2 is left.
			repository.resetCurrentTrafficEventsModel(350);
			Assert.Equal(new[] { 1, 2 }, current());
			repository.resetCurrentTrafficEventsModel(100);
			Assert.Equal(new[] { 2 }, current());

			TrafficEvent traffic = new TrafficEvent();
			// Event 1 spans distances 400 to 300, so 350 falls inside it; 100 falls in event 2.
			Assert.True(repository.fillTrafficEventByD2D(traffic, 350));
			Assert.Equal((1, 2, -3, 400, 300, 3, "Stau"), (traffic.m_eventID, (int)traffic.m_firstLinkID, (int)traffic.m_lastLinkID,
				traffic.m_startDistToDest, traffic.m_endDistToDest, traffic.m_type, traffic.m_description));
			Assert.Equal((1, 120, 300), ((int)traffic.m_flags, (int)traffic.m_delay, (int)traffic.m_totalDelay));
			Assert.True(repository.fillTrafficEventByD2D(traffic, 100));
			Assert.Equal(2, traffic.m_eventID);
			// Distance 80 is event 2's end distance and finds nothing; the failed lookup also
			// clears the description.
			Assert.False(repository.fillTrafficEventByD2D(traffic, 80));
			Assert.Null(traffic.m_description);

			// Lookup by index uses the order of the events: index 1 is event 2 and index 2 does
			// not exist.
			Assert.True(repository.fillTrafficEventByIndex(traffic, 1));
			Assert.Equal(("Baustelle", 80), (traffic.m_description, traffic.m_endDistToDest));
			Assert.False(repository.fillTrafficEventByIndex(traffic, 2));
		}

		[Fact]
		public void speedCamerasByDistanceToTheDestination() {
			ABinaryRepository repository = loaded("binary");
			SpeedCamEvent camera = new SpeedCamEvent();
			// Camera 7 sits at distance 360: asking at 400 or 360 gives 7, one unit past it gives
			// 8, and at 39 nothing is found.
			Assert.True(repository.fillSpeedCamEventByD2D(camera, 400));
			Assert.Equal((7, 2, 360, 50, 50, 1, 3), (camera.m_eventID, (int)camera.m_linkID, camera.m_distToDest, camera.m_range,
				camera.m_speedLimit, camera.m_eventType, camera.m_providerID));
			Assert.True(repository.fillSpeedCamEventByD2D(camera, 360));
			Assert.Equal(7, camera.m_eventID);
			Assert.True(repository.fillSpeedCamEventByD2D(camera, 359));
			Assert.Equal(8, camera.m_eventID);
			Assert.False(repository.fillSpeedCamEventByD2D(camera, 39));

			// A range from int.MaxValue to 0 gives both cameras; 400 to 100 gives only camera 7,
			// and a range that holds neither returns null instead of an empty array.
			Assert.Equal(new[] { 7, 8 }, repository.getSpeedCamArrayByRange(int.MaxValue, 0).Select(c => c.m_eventID));
			Assert.Equal(new[] { 7 }, repository.getSpeedCamArrayByRange(400, 100).Select(c => c.m_eventID));
			Assert.Null(repository.getSpeedCamArrayByRange(300, 100));
		}

		[Theory, MemberData(nameof(RouteData.KINDS), MemberType = typeof(RouteData))]
		public void soundsByNameAndTheirRelease(string kind) {
			ABinaryRepository repository = loaded(kind);
			// Sounds are looked up by the IDs 5 and 25, not by their indices 0 and 1; an ID with
			// no sound gives null.
			Assert.Equal(2, repository.getNumSounds());
			Assert.Equal(RouteData.bytes(10, 11, 12), repository.getSound(5));
			Assert.Equal(RouteData.bytes(20, 21), repository.getSound(25));
			Assert.Null(repository.getSound(10));

			// The metadata is four 16-bit values, so 8 bytes are consumed; afterwards sound 5 and
			// blob 0 are gone while sound 25 is kept.
			sbyte[] metadata = new Bytes().u16(1, 4, 25, 1).toSbytes();
			Assert.Equal(8, repository.updateSoundMetadata(metadata, 0));
			Assert.Null(repository.getSound(5));
			Assert.Null(repository.getSoundBLOB(0));
			Assert.Equal(RouteData.bytes(20, 21), repository.getSound(25));

			ABinaryRepository copy = RouteData.create(kind);
			// copyFrom carries the updated sound table over, including the removed sound.
			copy.copyFrom(repository);
			Assert.Equal(RouteData.bytes(20, 21), copy.getSound(25));
			Assert.Null(copy.getSound(5));
		}

		[Theory, MemberData(nameof(RouteData.KINDS), MemberType = typeof(RouteData))]
		public void copyReadsBackTheSame(string kind) {
			ABinaryRepository source = loaded(kind);
			ABinaryRepository copy = RouteData.create(kind);
			// The copy is filled with a three-link chain first, so copyFrom must replace tables
			// that already hold data.
			RouteData shorter = RouteData.chain(3);           // held before: its tables are reused
			shorter.load(copy, shorter.chunk((0, 2)), shorter.chunk((2, 1)));
			copy.copyFrom(source);

			Assert.Equal(new[] { 1, 2, -3, 4, 0 }, route(copy));
			Segment segment = new Segment();
			Assert.Equal(1, copy.fillSegmentWithNames(1, segment));
			Assert.Equal("Hauptstraße", label(copy, segment, 1));
			Assert.Equal(50, copy.getRouteLinkLength(-100));
			AClipData clip = copy.createClipData();
			(clip.m_x2, clip.m_y2, clip.m_searchType) = (2048, 2048, 2);
			// Search type 2 over the whole area finds all six segments, route and map together,
			// proving that segments, traffic, sounds and POIs all came across.
			Assert.Equal(6, copy.findSegments(clip));
			Assert.Equal(2, copy.getCurrentTrafficEventsModel().getSize());
			Assert.Equal(RouteData.bytes(20, 21), copy.getSound(25));
			Assert.Equal(3, copy.findPois(clip));
		}

		[Theory, MemberData(nameof(RouteData.KINDS), MemberType = typeof(RouteData))]
		public void sizeBudgetRefusesAChunkPastTheScaledTables(string kind) {
			ABinaryRepository roomy = RouteData.create(kind);
			// With a budget of 100000 the whole sample loads, so the refusals below come from the
			// budget and not from the data.
			roomy.init(100000, true);
			Assert.All(RouteData.sample().load(roomy), code => Assert.Equal(1, code));

			RouteData route = RouteData.sample();
			ABinaryRepository tight = RouteData.create(kind);
			// A 200 budget still takes the header, but the first chunk with its names is refused
			// with -6.
			tight.init(200, true);
			Assert.Equal(1, tight.putData(1, route.header()));
			Assert.Equal(-6, tight.putData(2, route.chunk((0, 2), withNames: true)));
			// the quad tree gets its share of the budget too, not the whole tree
			Assert.Equal(-6, tight.putData(2, route.chunk((0, 0), qtSize: route.m_quadTree.size())));
		}

		[Theory, MemberData(nameof(RouteData.KINDS), MemberType = typeof(RouteData))]
		public void longRouteSpreadsOverPagesAndFiles(string kind) {
			MemoryTmpFileManager files = new MemoryTmpFileManager();
			// The chunked kind is built with 80-byte pages; the other kinds get the in-memory temp
			// file manager so file use can be checked.
			ABinaryRepository repository = kind == "chunked" ? new ChunkedBinaryRepository(80) : RouteData.create(kind, files);
			RouteData route = RouteData.chain(12);
			// Each of the twelve chain segments is sent as its own chunk.
			sbyte[][] chunks = Enumerable.Range(0, 12).Select(i => route.chunk((i, 1))).ToArray();

			// The route is loaded twice so that clear(true) is shown to leave the repository ready
			// for a new route.
			for (int load = 0; load < 2; load++) {
				Assert.All(route.load(repository, chunks), code => Assert.Equal(1, code));
				int link = 1;
				// Following getNextLink from 1 must visit links 1 to 12 in order and then give 0;
				// segment i ends at x = 100·i + 100, for example 1300 for segment 12.
				for (int i = 1; i <= 12; i++, link = repository.getNextLink(link)) {
					Assert.Equal(i, link);
					Assert.Equal(100 * i + 100, repository.getSegmentLastX(i));
				}
				Assert.Equal(0, link);
				// The paged kind must have written temp files and read from them again.
				if (kind == "paged") {
					Assert.NotEmpty(files.m_files);
					Assert.True(files.m_reads > 0);
				}

				// clear(true) drops the route and its segments and deletes every temp file.
				repository.clear(true);
				Assert.False(repository.hasRoute() || repository.isSegmentAvailable(1));
				Assert.Empty(files.m_files);
			}
		}

		[Fact]
		public void segmentsPastTheLastPageStillLetTheRestOfTheirChunkIn() {
			// 60-byte pages hold two 25-byte segments each: five pages, planned for all twelve,
			// leave no room for segments 11 and 12
			ABinaryRepository repository = new ChunkedBinaryRepository(60);
			// The chain still has only twelve segments; the extra sound is sent with chunk 10, the
			// chunk of segment 11.
			RouteData route = RouteData.chain(12);
			route.m_sounds.Add(new[] { 1, 2, 3 });
			sbyte[][] chunks = Enumerable.Range(0, 12).Select(i => route.chunk((i, 1), sounds: i == 10 ? (0, 1) : default)).ToArray();

			// Every chunk is accepted with 1 even though segments 11 and 12 do not fit, and the
			// sound sent with segment 11 is still stored.
			Assert.All(route.load(repository, chunks), code => Assert.Equal(1, code));
			Assert.True(repository.isSegmentAvailable(10));
			Assert.False(repository.isSegmentAvailable(11));
			Assert.Equal(RouteData.bytes(1, 2, 3), repository.getSoundBLOB(0));
		}

		[Fact]
		public void pagedBlockKeepsItsTagInAFile() {
			// A paged array with garbage collection set so that a second block in memory moves an
			// older one out to a file.
			PagedByteArray blocks = new PagedByteArray(4, "tag", new MemoryTmpFileManager());
			blocks.initGarbageCollector(1, 1, 2000);
			// Block 0 is committed before its tag is set, so the tag has to go out to the file
			// together with the block.
			blocks.commitNewBlock(blocks.allocateNewBlock(2), true);
			blocks.setTag(0, true);
			blocks.allocateNewBlock(2);                       // the second block in memory moves block 0 to a file
			Assert.True(blocks.getTag(0));
		}
	}
}
