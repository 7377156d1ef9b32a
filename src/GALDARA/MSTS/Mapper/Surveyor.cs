/*
 * Builds two kinds of picture for a route from its track database: a top-down track map and an
 * elevation profile, each drawn into a 16-bit bitmap with a caption strip below. The constructor
 * loads the track database. CreateMap and CreateProfile each check that it loaded, then fill the
 * shared width, height, extent and scale fields and draw. The profile path builds Node records,
 * finds shortest along-track distances with CalcDistances, and walks outward from the farthest end
 * node, using DrawProfileVector to draw each vector node. The checkboxes on the owning form decide
 * which optional layers are drawn.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using GALDARA.MSTS.Tokens;
using System.Windows.Forms;

namespace GALDARA.MSTS.Mapper
{
	public class Surveyor
	{
		/// <summary>
		/// Owning form; its km, grid, fuelpoints, stations and mileposts checkboxes are read each
		/// time a picture is drawn.
		/// </summary>
		private Mapper form;
		private string name;
		private r.File route = null;
		private T.File tdb = null;
		private string routeFolder;

		/// <summary>
		/// The track database path is the route file's first entry's FileName value with quotes
		/// removed, plus ".tdb", under routeFolder.
		/// </summary>
		public Surveyor(string name, r.File route, string routeFolder, Mapper form)
		{
			this.form = form;
			this.name = name;
			this.route = route;
			this.routeFolder = routeFolder;
			try
			{
				ArrayToken routeFile = (ArrayToken)route[0];
				string tdbPath = ((ValueList)routeFile)["FileName"].ToString().Replace("\"",  "") + ".tdb";
				tdbPath = routeFolder + @"\" + tdbPath;
				tdb = (T.File)TokenFile.ReadFile(tdbPath);
			}
			catch
			{
				// Any failure while locating or parsing the database leaves tdb null, so both
				// CreateMap and CreateProfile return false without drawing.
				tdb = null;
			}
		}

		// drawn map
		private Bitmap image = null;
		public Bitmap Image
		{
			get { return this.image; }
		}

		
		// area we are using on output file
		private int width, height;

		// the world coordinates we are using
		private float minX, maxX, minY, maxY;

		// our x,y drawing constraints
		private float scaleX, scaleY;

		// need to hold rectangles as we write text to image, to avoid overlaps
		private ArrayList rectangles;
		/// <summary>
		/// Picks a position for a text label of the given size that avoids earlier labels, records
		/// the final rectangle in rectangles, and returns its top-left corner; rectangles must be
		/// allocated before the first call.
		/// </summary>
		private PointF Locate(float x, float y, float width, float height)
		{
			RectangleF r = new RectangleF(x, y, width, height);

			foreach (RectangleF t in rectangles)
			{
				if (r.IntersectsWith(t))
				{
					// On overlap the label moves above the other one if there is room above it,
					// otherwise below it if the picture is tall enough, otherwise above anyway;
					// each later rectangle is tested against the moved position.
					if (r.Y < t.Top &&  height < t.Top)
						r.Y = t.Top - height;
					else if (this.height > t.Top + 2*height)
						r.Y = t.Top + height;
					else
						r.Y = t.Top - height;

				}
			}

			// The label is then pulled inside the drawing area, so a label wider than the area
			// ends with X at width minus its width, which is negative.
			if (r.X + width > this.width)
				r.X = this.width -width;

			else if (r.X < 0)
				r.X = 0;

			if (r.Y + height > this.height)
				r.Y = this.height - height;

			else if (r.Y < 0)
				r.Y = 0;

			// The final clamped rectangle is the one later labels must avoid.
			rectangles.Add(r);

			return r.Location;
		}

		/// <summary>
		/// Creates track survey
		/// </summary>
		/// <param name="width">Length of x axis defines size of the map</param>
		public bool CreateMap(int width)
		{
			// No database means nothing to draw; callers get false and Image keeps its previous
			// value.
			if (tdb == null)
				return false;

			//Determine the extents
			minX = float.MaxValue;
			maxX = float.MinValue;
			minY = float.MaxValue;
			maxY = float.MinValue;

			// The first child of the database's first entry is the node table; child 0 is skipped
			// and every later child is a track node.
			Token nodes = ((ValueList)tdb)[0][1];
			int i;
			for (i = 1; i < nodes.Count; i++)
			{
				Token node = (Token)((ValueList)nodes)[i];

				Token vectorNode = (Token)((ValueList)node)["TrVectorNode"];
				if (vectorNode != null)
				{
					Token sections = (Token)((ValueList)vectorNode)["TrVectorSections"];
					for (int j = 1; j < sections.Count; j++)
					{
						ValueList vs = (ValueList)((ValueList)sections)[j];

						// World position is tile index times 2048 plus the offset inside the tile,
						// so tile 3 with offset 100.5 gives 6244.5; fields 8 and 10 give X, and 9
						// and 12 give the second ground axis, stored here as Y.
						float a = 2048*((Value)vs[8]).ToInt() + ((Value)vs[10]).ToFloat();

						if(a < minX)
							minX = a;
						if(a > maxX)
							maxX = a;

						a = 2048*((Value)vs[9]).ToInt() + ((Value)vs[12]).ToFloat();
						
						if(a < minY)
							minY = a;
						if(a > maxY)
							maxY = a;
					}
				}
				else
				{
					// Nodes without a vector part use the position in their UiD entry, with the
					// same tile-times-2048 rule on fields 4/6 and 5/8.
					Token uid = (Token)((ValueList)node)["UiD"];

					float a = 2048*((Value)uid[4])   .ToInt() + ((Value)uid[6])   .ToFloat();
					if(a < minX)
						minX = a;
					if(a > maxX)
						maxX = a;

					a = 2048*((Value)uid[5])   .ToInt() + ((Value)uid[8])   .ToFloat();

					if(a < minY)
						minY = a;
					if(a > maxY)
						maxY = a;
				}
			}

			this.width = width;
			// The image keeps the route's aspect ratio: an 8000 by 4000 extent at width 800 gives
			// height 400 and scale 0.1 pixels per world unit.
			this.height = (int) (width * (maxY - minY) / (maxX - minX));
			float scale = width / (maxX - minX);

			// make some room for titles
			image = new Bitmap (width + 10, height + 30, PixelFormat.Format16bppRgb555);
			Font font = new Font (FontFamily.GenericSansSerif, 8);
			Graphics graphic = Graphics.FromImage (image);
			// The white fill covers the map area plus a small border, and the 30 extra pixel rows
			// below it hold the captions and scale bar.
			graphic.FillRectangle (Brushes.White, 2, 2, width + 6, height + 6);
			graphic.DrawRectangle (Pens.White,     0, 0, width + 9, height + 29);
			
			string text = "TS Mapper by Pat Example";
			SizeF size = graphic.MeasureString (text, font);
			// Captions sit in the bottom strip at height+11; the name is placed at the left, and
			// its measured width later positions the fuel legend.
			graphic.DrawString (text, font, Brushes.White, width-130, height+11);
			
			text = name;
			graphic.DrawString (text, font, Brushes.White, 10, height+11);

			float step;
			float diff = 1;
			if (form.km.Checked)
			{
				step = 1000;
				text = "KM";
			}
			else
			{
				step = 1609;
				text = "M";
			}
			// The scale bar grows by powers of ten until it spans at least 25 pixels: at scale
			// 0.01, 1000 gives 10 pixels, so step becomes 10000 (100 pixels) and the label reads
			// "10 KM".
			while (scale * step < 25)
			{
				step *= 10;
				diff *= 10;
			}
			text = string.Format ("{0} {1}", diff, text);
			// The three lines form a bracket whose right end is at width-150, spanning scale*step
			// pixels, with the label centred above it.
			graphic.DrawLine (Pens.LightGray, width-150 - scale * step, height+15, width-150 - scale * step, height+25);
			graphic.DrawLine (Pens.LightGray, width-150 - scale * step, height+25, width-150, height+25);
			graphic.DrawLine (Pens.LightGray, width-150, height+25, width-150, height+15);
			size = graphic.MeasureString (text, font);

			graphic.DrawString (text, font, Brushes.White, width-150 - (scale * step + size.Width)/2, height+11);


			if (form.grid.Checked)
			{	
				// Grid lines are spaced one scale step apart and centred in the extent: a 4500
				// range with step 1000 leaves 500, so the first line is at minX+250; Y is flipped
				// with maxY-y because bitmap rows grow downward.
				for (float x = minX + (maxX - minX) % step / 2; x < maxX; x += step)
					graphic.DrawLine (Pens.LightGray, 2+scale * (x - minX), 2, 2+scale * (x - minX), height + 7);

				for (float y = minY + (maxY - minY) % step / 2; y < maxY; y += step)
					graphic.DrawLine (Pens.LightGray, 2, 2+scale * (maxY - y), width + 7, 2+scale *(maxY - y));
			}

			if (form.fuelpoints.Checked)
			{
				// The legend shows the three pickup symbols to the right of the route name.
				size = graphic.MeasureString (name, font);
				float x = size.Width + 20;
				graphic.FillEllipse (Brushes.Gray, x, height+11, 10, 10);
				graphic.DrawString ("Coal", font, Brushes.White, x + 15, height+11);

				graphic.FillEllipse (Brushes.Red, x + 60, height+11, 10, 10);
				graphic.DrawString ("Diesel", font, Brushes.White, x + 75, height+11);

				graphic.DrawRectangle (Pens.Blue, x + 120, height+11, 10, 10);
				graphic.DrawRectangle (Pens.Blue, x + 121, height+12, 8, 8);
				graphic.DrawString ("Water", font, Brushes.White, x + 135, height+11);

				// Pickups come from the world files in the route's world folder, read one by one.
				System.IO.DirectoryInfo wfolder = new System.IO.DirectoryInfo(routeFolder + @"\world");
				System.IO.FileInfo[] wfiles = wfolder.GetFiles("*.w"); 
				foreach (System.IO.FileInfo wfile in wfiles)
				{
					// Lets the form process its messages between world files so the window stays
					// responsive during a long scan.
					System.Windows.Forms.Application.DoEvents();

					// Only 17-character names are used: characters 1-7 and 8-14 are parsed as the
					// tile indices, and any other name is ignored.
					if (wfile.Name.Length == 17)
					{
						float wtileX = 2048 * Int32.Parse(wfile.Name.Substring(1, 7));
						float wtileY = 2048 * Int32.Parse(wfile.Name.Substring(8, 7));
						w.File wTile = (w.File) TokenFile.ReadFile(wfile.FullName);
						ArrayToken trWorldFile = (ArrayToken)wTile[0];
						foreach (Token trItem in trWorldFile)
						{
							if (trItem is w.File_.Tr_WorldFile_.Pickup)
							{
								Token pickupType = (Token)((ValueList)trItem)["PickupType"];
								Token position = (Token)((ValueList)trItem)["Position"];
								// Pickup Position fields 0 and 2 are offsets inside the world
								// file's tile, mapped with the same scale and Y flip as the
								// tracks.
								float positionX = 1 + scale * (wtileX + ((Value)position[0]).ToFloat() - minX) ;
								float positionY = 1 + scale * (maxY - (wtileY + ((Value)position[2]).ToFloat())) ;
								switch (((Value)pickupType[0]).ToUInt())
								{
									case 6:	// coal
										graphic.FillEllipse (Brushes.Gray, positionX, positionY, 8, 8);
										break;
									case 7:	// diesel
										graphic.FillEllipse (Brushes.Red, positionX, positionY, 8, 8);
										break;
									case 5: // water
										graphic.DrawRectangle (Pens.Blue, positionX - 1, positionY - 1, 10, 10);
										graphic.DrawRectangle (Pens.Blue, positionX, positionY, 8, 8);
										break;
								}
							}
						}
					}
				}
			}

			// draw tracks
			for (i = 1; i < nodes.Count; i++)
			{
				// Each vector node is drawn as a polyline through its sections, offset by 5
				// pixels, then joined to the node its second pin refers to.
				Token node = (Token)((ValueList)nodes)[i];

				Token vectorNode = (Token)((ValueList)node)["TrVectorNode"];
				if (vectorNode != null)
				{
					Token sections = (Token)((ValueList)vectorNode)["TrVectorSections"];

					// Section 1 is the first point; the polyline then steps through sections 2
					// onward, keeping the previous point in x and y.
					ValueList vs = (ValueList)((ValueList)sections)[1];

					// location of first point
					float x = 5 + scale * (2048 * ((Value)vs[8]).ToInt() + ((Value)vs[10]).ToFloat()  - minX);
					float y = 5 + scale * (maxY - (2048 * ((Value)vs[9]).ToInt() + ((Value)vs[12]).ToFloat()));
					float x0, y0;

					for (int j = 2; j < sections.Count; j++)
					{
						// other points
						vs = (ValueList)((ValueList)sections)[j];

						x0 = 5 + scale * (2048 * ((Value)vs[8]).ToInt() + ((Value)vs[10]).ToFloat()  - minX);
						y0 = 5 + scale * (maxY - (2048 * ((Value)vs[9]).ToInt() + ((Value)vs[12]).ToFloat()));

						graphic.DrawLine (Pens.Black, x,  y,  x0, y0);

						// transfer
						x = x0;
						y = y0;
					}
					// the next part of the track

					Token trpins = (Token)((ValueList)node)[2];
					// The fourth child of the node's third entry is read as the end pin; its first
					// value is the node index and is used directly as a node table position, whose
					// UiD gives the last point.
					Token trpin = (Token)((ValueList)trpins)[3];
					uint k = ((Value)trpin[0]).ToUInt();
					node = (Token)((ValueList)nodes)[(int)k];
					Token uid = (Token)((ValueList)node)["UiD"];

					x0 = 5 + scale * (2048 * ((Value)uid[4]).ToInt() + ((Value)uid[6]).ToFloat()  - minX);
					y0 = 5 + scale * (maxY - (2048 * ((Value)uid[5]).ToInt() + ((Value)uid[8]).ToFloat()));

					graphic.DrawLine (Pens.Black, x,  y,  x0, y0);
				}
			}

			// Labels are drawn only if the database has a track item table as the third child of
			// its first entry.
			if (((ValueList)tdb)[0].Count > 2)
			{
				Token tritemtable = ((ValueList)tdb)[0][2];
				Hashtable stationNames = new Hashtable();
				Hashtable milepostTexts = new Hashtable();
				// Label rectangles are cleared for each new map so only this picture's labels are
				// avoided.
				rectangles = new ArrayList();
				for (i = 1; i < tritemtable.Count; i++)
				{
					Token tritemdata = (Token)((ValueList)tritemtable)[i];
					if (form.stations.Checked
						&& tritemdata is T.File_.TrItemTable_.PlatformItem)
					{
						Token tritemrdata = (Token)((ValueList)tritemdata)["TrItemRData"];
						if (tritemrdata != null)
						{
							text = ((Token) ((ValueList)tritemdata["Station"])[0]).ToString();
							try
							{
								// Hashtable.Add throws on a repeated key, and the empty catch
								// skips that item, so each station name is drawn once at its first
								// platform.
								stationNames.Add (text, null);

								// Item positions use TrItemRData fields 3 and 4 as tile indices
								// and 0 and 2 as offsets.
								float x = scale * (2048 * ((Value)tritemrdata[3]).ToInt() + ((Value)tritemrdata[0]).ToFloat()  - minX);
								float y = scale * (maxY - (2048 * ((Value)tritemrdata[4]).ToInt() + ((Value)tritemrdata[2]).ToFloat()));
								text = text.Replace('"', ' ').Trim();
								size = graphic.MeasureString (text, font);
								PointF location =  Locate (x, y, size.Width, size.Height);
								graphic.DrawString (text, font, Brushes.DarkGreen, location.X, location.Y);
							}
							catch 
							{
							}
						}
					}
					else if (form.mileposts.Checked
						&& tritemdata is T.File_.TrItemTable_.SpeedPostItem)
					{
						Token tritemrdata = (Token)((ValueList)tritemdata)["TrItemRData"];
						Token speedpostdata = (Token)((ValueList)tritemdata)["SpeedpostTrItemData"];
						// A speed post is labelled when its data has exactly four values or when
						// its first value is a multiple of 8; the text is the second-to-last
						// value, and duplicate texts are skipped through the Hashtable as with
						// stations.
						if (speedpostdata.Count == 4 || ((Value)speedpostdata[0]).ToUInt() % 8 == 0)
						{
							try
							{
								text = ((Token)((ValueList)speedpostdata)[speedpostdata.Count - 2]).ToString();
								milepostTexts.Add (text, null);

								float x = scale * (2048 * ((Value)tritemrdata[3]).ToInt() + ((Value)tritemrdata[0]).ToFloat()  - minX);
								float y = scale * (maxY - (2048 * ((Value)tritemrdata[4]).ToInt() + ((Value)tritemrdata[2]).ToFloat()));
								text = text.Replace('"', ' ').Trim();
								size = graphic.MeasureString (text, font);
								// Milepost labels are only clamped to the right and bottom edges;
								// they do not go through Locate, so they are not recorded in
								// rectangles.
								if (x + size.Width > this.width)
									x = this.width - size.Width;
								if (y + size.Height > height)
									y = height - size.Height;
								graphic.DrawString (text, font, Brushes.DarkMagenta, x, y);
							}
							catch 
							{
							}
						}
					}
				}
			}

			// The Graphics and Font are released here; the bitmap stays in image for the caller.
			graphic.Flush ();
			graphic.Dispose ();
			font.Dispose ();
			return true;
		}

		/// <summary>
		/// Per-node working record for the profile, one per track node, indexed by id-1.
		/// </summary>
		class Node
		{
			internal uint id;		// the Index+1 for a corresponding node 
			/// <summary>
			/// Set when a node has been queued in CalcDistances, or drawn or queued while painting
			/// the profile; cleared between passes.
			/// </summary>
			internal bool flag;
			internal uint referer;
			internal int direction;
			internal bool vector;
			/// <summary>
			/// Shortest along-track distance from the current start node, float.MaxValue when not
			/// reached.
			/// </summary>
			internal float distance;
			/// <summary>
			/// Horizontal profile position, in world units, reached at the far end of the drawn
			/// path.
			/// </summary>
			internal float d2;
			/// <summary>
			/// 3D length of a vector node's polyline including the final segment to its end node;
			/// zero for other nodes.
			/// </summary>
			internal float length;
			internal Token node;
		}
			
		/// <summary>
		/// Builds one Node per track node and measures each vector node's length, while overwriting
		/// minY and maxY with the range of heights (field 11 and UiD field 7).
		/// </summary>
		private Node[] ReadProfileNodes()
		{
			// These fields also hold the map's ground extents, so after this call they hold
			// heights and a later CreateMap recomputes them.
			minY = float.MaxValue;
			maxY = float.MinValue;
	
			Token nodes = ((ValueList)tdb)[0][1];
			// Child 0 of the node table is not a node, so token i goes into slot i-1 and gets id
			// i.
			Node[] profileNodes = new Node[nodes.Count - 1];
			for (int i = 1 ; i < nodes.Count; i++)
			{
				Token node = (Token)((ValueList)nodes)[i];
				Node profileNode = new Node(); 
				profileNode.id = (uint)i;
				profileNode.distance = float.MaxValue;
				profileNode.node = node;
				profileNodes[i-1] = profileNode; 

				Token vectorNode = (Token)((ValueList)node)["TrVectorNode"];
				if (vectorNode != null)
				{
					profileNode.vector = true;
					Token sections = (Token)((ValueList)vectorNode)["TrVectorSections"];
					
					ValueList vl = (ValueList)((ValueList)sections)[1];

					float x1 = 2048 * ((Value)vl[8]).ToInt() + ((Value)vl[10]).ToFloat();
					float y1 = ((Value)vl[11]).ToFloat();
					float z1 = 2048 * ((Value)vl[9]).ToInt() + ((Value)vl[12]).ToFloat();

					if (minY > y1)
						minY = y1;
					if (maxY < y1)
						maxY = y1;

					float x0, y0, z0;

					for (int j = 2; j < sections.Count; j++)
					{
						vl = (ValueList)((ValueList)sections)[j];

						x0 = 2048 * ((Value)vl[8]).ToInt() + ((Value)vl[10]).ToFloat();
						y0 = ((Value)vl[11]).ToFloat();
						z0 = 2048 * ((Value)vl[9]).ToInt() + ((Value)vl[12]).ToFloat();

						// length calculation
						profileNode.length += (float) Math.Sqrt((x1-x0)*(x1-x0) + (y1-y0)*(y1-y0) + (z1-z0)*(z1-z0));

						// transfer
						x1 = x0;
						y1 = y0;
						z1 = z0;

						if (minY > y1)
							minY = y1;
						if (maxY < y1)
							maxY = y1;
					}

					// As in CreateMap, the last length segment runs to the node named by the end
					// pin, whose position and height are read here.
					Token trpins = (Token)((ValueList)node)[2];
					Token trpin = (Token)((ValueList)trpins)[3];
					uint k = ((Value)trpin[0]).ToUInt();
					node = (Token)((ValueList)nodes)[(int)k];
					// Here the UiD entry is taken by position, as the node's third child, not by
					// name.
					Token uid = (Token)((ValueList)node)[2];

					x0 = 2048 * ((Value)uid[4]).ToInt() + ((Value)uid[6]).ToFloat();
					y0 = ((Value)uid[7]).ToFloat();
					z0 = 2048 * ((Value)uid[5]).ToInt() + ((Value)uid[8]).ToFloat();

					profileNode.length += (float) Math.Sqrt((x1-x0)*(x1-x0) + (y1-y0)*(y1-y0) + (z1-z0)*(z1-z0));

					if (minY > y0)
						minY = y0;
					if (maxY < y0)
						maxY = y0;
				}
			}

			return profileNodes;
		}

		/// <summary>
		/// Computes shortest along-track distances from the given node to every reachable node, in
		/// the style of Dijkstra's algorithm; ready holds the queue and flag marks queued nodes.
		/// </summary>
		private void CalcDistances(Node node, Node[] nodes)
		{
			Node[] ready = new Node[nodes.Length];
			int countReady = 0;
			ready[countReady++] = node;
			node.flag = true;
			node.distance = 0;

			// countReady grows while the loop runs; because each node is queued at most once,
			// ready never needs more than nodes.Length slots.
			for (int i = 0; i < countReady; i++)
			{
				Node current = ready[i];
				// Before a slot is processed, the queued node with the smallest distance is
				// swapped into it.
				for (int j = i+1; j < countReady; j++)
				{
					if (current.distance > ready[j].distance)
					{
						ready[i] = ready[j];
						ready[j] = current;
						current = ready[i];
					}
				}

				// add links from current
				float distance = current.distance + current.length;
				// A neighbour's distance is the current distance plus the current node's own
				// length, so crossing a vector node of length 120 from distance 0 puts its far
				// neighbours at 120.
				Token trpins = (Token)((ValueList)current.node)["TrPins"];
				for (int j = 2; j < trpins.Count; j++)
				{
					try
					{
						// other node
						uint k = ((Value)(Token)((ValueList)trpins)[j]).ToUInt();
						// Pin values are 1-based node ids; any entry that fails to convert or
						// index is skipped by the empty catch.
						Node adjacent = nodes[k-1];
						if (adjacent.distance > distance)
						{
							adjacent.distance = distance;
							// A node already queued only has its distance lowered; it is not added
							// a second time.
							if (!adjacent.flag)
							{
								ready[countReady++] = adjacent;
								adjacent.flag = true;
							}
						}
					}
					catch
					{
					}
				}
			}
		}			

		/// <summary>
		/// Draws an elevation profile: along-track distance on X, height on Y, traced from the end
		/// node farthest along the track.
		/// </summary>
		public bool CreateProfile(int width, int height)
		{
			if (tdb == null)
				return false;

			Node[] nodes = ReadProfileNodes();

			// Calling CalcDistances from each node not yet reached gives every connected group of
			// nodes distances from its first node.
			foreach (Node node in nodes)
			{
				if (!node.flag)
					CalcDistances (node, nodes);
			}

			// find the longest distance
			float distance = 0;
			// The farthest non-vector node becomes the start; distances are then reset so the
			// second pass can measure from it.
			Node longest = new Node();

			foreach (Node node in nodes)
			{
				if (!node.vector && node.distance > distance)
				{
					longest = node;
					distance = node.distance;
				}
				node.distance = float.MaxValue;
				node.flag = false;
			}
			// calc distances again, this time from the longest deadend
			CalcDistances (longest, nodes);
			// The largest distance reached from the start becomes the X range; unreached nodes
			// keep float.MaxValue and are excluded.
			distance = 0;
			foreach (Node node in nodes)
			{
				if (!node.vector && node.distance != float.MaxValue && node.distance > distance)
				{
					distance = node.distance; 
				}
				node.flag = false;
			}

			this.width = width;
			this.height = height;
			// scaleX maps along-track distance to width, and scaleY maps the height range to
			// height.
			scaleX = width / distance;
			scaleY = height / (maxY - minY);

			image = new Bitmap (width +10, height +30, PixelFormat.Format16bppRgb555);
			Font font = new Font (FontFamily.GenericSansSerif, 8);
			Graphics graphic = Graphics.FromImage (image);
			graphic.FillRectangle (Brushes.White, 2, 2, width + 6, height + 6);
			graphic.DrawRectangle (Pens.White,     0, 0, width + 9, height + 29);
			
			string text = "TS Mapper by Pat Example";
			graphic.DrawString (text, font, Brushes.White, width-130, height+11);

			text = name ;
			graphic.DrawString (text, font, Brushes.White, 10, height+11);

			SizeF size;
			size = graphic.MeasureString (text, font);

			// The caption gives the total length in kilometres, or in units of 1609, rounded to
			// whole numbers.
			if (form.km.Checked)
				text = string.Format ("{0} KM", System.Math.Round(distance/1000));
			else
				text = string.Format ("{0} M", System.Math.Round(distance/1609));

			graphic.DrawString (text, font, Brushes.White, size.Width+20, height+11);

			if (form.grid.Checked)
			{	
				// The step grows by powers of ten until one step spans at least 25 pixels, as on
				// the map, and vertical lines are drawn at each whole step.
				int step = form.km.Checked ? 1000 : 1609;
				float diff = 1;	// level of magnification
				while (scaleX * step < 25)
				{
					step *= 10;
					diff *= 10;
				}
				for (float x = step; x < distance; x += step)
					graphic.DrawLine (Pens.LightGray, 2 + scaleX * x, 2, 2+scaleX * x, height + 7);
				text = string.Format ("{0} {1}", diff, form.km.Checked ? "KM" : "M");

				graphic.DrawLine (Pens.LightGray, width-150 - scaleX * step, height+15, width-150 - scaleX * step, height+25);
				graphic.DrawLine (Pens.LightGray, width-150 - scaleX * step, height+25, width-150, height+25);
				graphic.DrawLine (Pens.LightGray, width-150, height+25, width-150, height+15);
				size = graphic.MeasureString (text, font);
				graphic.DrawString (text, font, Brushes.White, width-150 - (scaleX * step + size.Width)/2, height+11);

				Font littleFont = new Font (FontFamily.GenericSansSerif, 6);
				// Height lines come every 100 units labelled with the height in km mode, or every
				// 300 labelled 10/3 of it; with minY 250 in the second mode the first line is at
				// 300 labelled 1000, then 600 labelled 2000.
				step = form.km.Checked ? 100 : 300;
				int nstep = form.km.Checked ? 100 : 1000;
				float height0 = step * (float) Math.Ceiling (minY / step);
				int height1 = (int) (form.km.Checked ? height0 : 10*height0/3);
				while (height0 < maxY)
				{
					graphic.DrawLine (Pens.LightGray, 2, 5 + scaleY * (maxY - height0), width + 7, 5 + scaleY * (maxY - height0));
					graphic.DrawString (height1.ToString(), littleFont, Brushes.Gray, 5, scaleY * (maxY - height0) - 5);
					height0 += step;
					height1 += nstep;
				}
				littleFont.Dispose ();
			}

			// lets paint
			ArrayList todo = new ArrayList();

			longest.referer = 0;
			longest.direction = 1;
			longest.flag = true;
			todo.Add (longest);

			for (int i = 0; i < todo.Count; i++) 
			{
				Node current = (Node) todo[i];
				// The start and junction nodes take their pins from the fourth child; pin values
				// are 1-based node ids.
				Token trpins = (Token)((ValueList)current.node)[3];
				for (int j = 2; j < trpins.Count; j++)
				{
					try
					{
						Token trpin = (Token)((ValueList)trpins)[j];
						uint id = ((Value)(Token)((ValueList)trpin)[0]).ToUInt();
						Node adjacent = nodes[id - 1];
						// Nodes already drawn or nearer to the start than the current node are
						// skipped, so the walk only moves away from the start.
						if (adjacent.flag || adjacent.distance < current.distance)
							continue;	// already processed

						// found connected node
						DrawProfileVector (adjacent, current, nodes, graphic);

						// walk on current segment
						Token trpins0 = (Token)((ValueList)adjacent.node)[2];
						// Pins 2 and 3 are the vector node's two ends; the end it was reached from
						// is rejected by the distance test below.
						for (int k = 2; k < 4; k++)
						{
							Token trpin0 = (Token)((ValueList)trpins0)[k];
							uint id0 = ((Value)(Token)((ValueList)trpin0)[0]).ToUInt();
							Node connected = nodes[id0 - 1];

							// The 0.5 allowance absorbs float rounding, so the far end, whose
							// distance equals adjacent.distance plus length, is still accepted.
							if (connected.flag || connected.distance < adjacent.distance + adjacent.length - .5)
								continue;	// already processed

							// The far end inherits the drawn vector's end position d2, so the next
							// vector continues the X axis from there.
							connected.direction = adjacent.direction;
							connected.d2 = adjacent.d2;
							connected.referer = adjacent.id; 

							todo.Add (connected);
						}
					}
					catch
					{
					}
				}
			}

			graphic.Flush ();
			graphic.Dispose ();
			font.Dispose ();
			return true;
		}

		/// <summary>
		/// Draws one vector node's profile from the junction it is reached from, adding each
		/// segment's 3D length to vector.d2 and drawing a line from the previous point to the new
		/// one.
		/// </summary>
		private void DrawProfileVector (Node vector, Node junction, Node[] nodes, Graphics graphic)
		{
			// X starts at the junction's d2; z2 holds the previous X, and the Y values are
			// heights.
			vector.direction = 1;
			vector.d2 = junction.d2;
			vector.flag = true;

			float z2 = vector.d2;

			Token vectorNode = (Token)((ValueList)vector.node)[1];
			Token sections = (Token)((ValueList)vectorNode)[0];


			Token trpins = (Token)((ValueList)vector.node)[2];
			Token trpin = (Token)((ValueList)trpins)[3];
			// The end pin's node id decides the walking order: if the junction is that end node,
			// the sections are walked backwards.
			uint endNodeId = ((Value)((ValueList)trpin)[0]).ToUInt();
			ValueList vl;

			// Forward walk from section 1 through the last section, then one more segment to the
			// end node.
			if (junction.id != endNodeId)
			{
				vl = (ValueList)((ValueList)sections)[1];

				float x1 = 2048 * ((Value)vl[8]).ToInt() + ((Value)vl[10]).ToFloat();
				float y1 = ((Value)vl[11]).ToFloat();
				float z1 = 2048 * ((Value)vl[9]).ToInt() + ((Value)vl[12]).ToFloat();
				float y2 = y1;
				float x0, y0, z0;

				for (int i = 2; i < sections.Count; i++)
				{
					vl = (ValueList)((ValueList)sections)[i];

					x0 = 2048 * ((Value)vl[8]).ToInt() + ((Value)vl[10]).ToFloat();
					y0 = ((Value)vl[11]).ToFloat();
					z0 = 2048 * ((Value)vl[9]).ToInt() + ((Value)vl[12]).ToFloat();

					// direction is always 1 here, so d2 only increases along the drawn path.
					vector.d2 += vector.direction * (float) Math.Sqrt((x1-x0)*(x1-x0) + (y1-y0)*(y1-y0) + (z1-z0)*(z1-z0));

					graphic.DrawLine (Pens.Black, 5 + z2 * scaleX, 5 + scaleY * (maxY - y2), 5 + vector.d2 * scaleX, 5 + scaleY * (maxY - y0));

					// transfer
					x1 = x0;
					y2 = y1 = y0;
					z1 = z0;
					z2 = vector.d2;
				}
				// The end node's UiD is read by position, and the last segment runs from the last
				// section to it.
				Token endNode = nodes[endNodeId-1].node;
				Token uid = (Token)((ValueList)endNode)[2];

				x1 -= 2048 * ((Value)uid[4]).ToInt() + ((Value)uid[6]).ToFloat();
				// y0 is set to the end node's height while y1 becomes the height difference used
				// in the length.
				y1 -= y0 = ((Value)uid[7]).ToFloat();
				z1 -= 2048 * ((Value)uid[5]).ToInt() + ((Value)uid[8]).ToFloat();

				vector.d2 += vector.direction * (float) Math.Sqrt((x1*x1 + y1*y1 + z1*z1));

				graphic.DrawLine (Pens.Black, 5 + z2 * scaleX, 5 + scaleY * (maxY - y2), 5 + vector.d2 * scaleX, 5 + scaleY * (maxY - y0));
			}
			else
			{
				// Backward walk starting at the junction's own position, since the junction is
				// this vector's end node.
				Token uid = (Token)((ValueList)junction.node)[2];


				float x = 2048 * ((Value)uid[4]).ToInt() + ((Value)uid[6]).ToFloat();
				float y = ((Value)uid[7]).ToFloat();
				float z = 2048 * ((Value)uid[5]).ToInt() + ((Value)uid[8]).ToFloat();

				// Sections are visited from last to 1, each step measuring from the previous
				// point.
				for (int i = sections.Count - 1; i > 0; i--)
				{
					float y3 = y;
					vl = (ValueList)((ValueList)sections)[i];

					float x0, y0, z0;
					x -= x0 = 2048 * ((Value)vl[8]).ToInt() + ((Value)vl[10]).ToFloat();
					y -= y0 = ((Value)vl[11]).ToFloat();
					z -= z0 = 2048 * ((Value)vl[9]).ToInt() + ((Value)vl[12]).ToFloat();

					// x, y and z hold the difference from the previous point to this section, so
					// the square root is that segment's 3D length.
					vector.d2 += vector.direction * (float) Math.Sqrt((x*x + y*y + z*z));

					graphic.DrawLine (Pens.Black, 5 + scaleX * z2, 5 + scaleY * (maxY - y3), 5 + scaleX * vector.d2, 5 + scaleY * (maxY - y0));

					x = x0;
					y = y0;
					z = z0;
					z2 = vector.d2;
				}
			}
		}

	}
}
