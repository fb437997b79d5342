/*
 * Builds and tears down the scenery of one house's trade office on its island: a conversion sign,
 * a table, the mission paper, a treasury chest, a clerk, a cart dude and the mission book. Most
 * parts are copies of existing port objects, placed at the office's stored spots. Init must run
 * first, since it sets the house, boat and port and puts the site under the island. Sync then
 * compares ownership, regional reputation and bought or working upgrades with the parts that
 * exist, making or destroying each, so it can be called again and again. The clerk gets a click
 * area fitted to his posed skin, and his place and outfit are kept in the office state under the
 * house's slot.
 */
using System.Collections.Generic;
using System.Linq;
using cakeslice;
using UnityEngine;

namespace EconomyOverhaul
{
    public sealed class OfficeSite : MonoBehaviour
    {
        /// <summary>
        /// the index given to Init; every lookup in Office, OfficeSpots and the pledges is keyed by
        /// it.
        /// </summary>
        internal int house;
        private PurchasableBoat boat;
        private Transform island;
        private Port port;
        /// <summary>
        /// each part is null or destroyed while it is absent; Sync tests them with Unity's object
        /// truth, so a destroyed part also counts as missing.
        /// </summary>
        private GameObject sign, table, paper, chest;
        private TextMesh signText, signLabel;
        private LoanAction signButton;
        /// <summary>
        /// seconds left, in unscaled time, before the sign text is rebuilt; zero makes the next
        /// Update rebuild it.
        /// </summary>
        private float signTimer;
        private GameObject book;
        private GameObject cartDude;
        /// <summary>
        /// what PauseCartDude switched off, so that unpausing turns back on only those and leaves
        /// alone what was already off.
        /// </summary>
        private readonly System.Collections.Generic.List<GameObject> pausedParts = new System.Collections.Generic.List<GameObject>();
        private readonly System.Collections.Generic.List<Collider> pausedColliders = new System.Collections.Generic.List<Collider>();
        /// <summary>
        /// set once a search for a cart dude has really run, so Sync doesn't scan the scene every
        /// call; cleared when the cart upgrade goes away.
        /// </summary>
        private bool cartSearched;
        private GameObject clerkRoot;
        /// <summary>
        /// FitClerkArea finds the head text under the clerk by this name.
        /// </summary>
        internal const string ClerkTextName = "clerk look text";
        // a clerk whose skin has more separate parts than this gets cut into smaller area shells.
        private const int ClerkPieceMost = 128;

        /// <summary>
        /// Takes the house index and its boat; returns false and logs when the house has no island,
        /// leaving the site unparented.
        /// </summary>
        internal bool Init(int index, PurchasableBoat b)
        {
            house = index;
            boat = b;
            port = Office.PortOf(index);
            island = Office.IslandRoot(index);
            if (!island) { Plugin.Log.LogWarning("Trade office: no island found for the " + LoanEntry.Pledges.Name(index)); return false; }
            // false keeps the site's local position and turn, which from here on are measured from
            // the island.
            transform.SetParent(island, false);
            return true;
        }

        internal Transform Island { get { return island; } }
        internal Port Port { get { return port; } }

        /// <summary>
        /// The panel is closed first so it isn't left open for an office that no longer exists; the
        /// one-argument Destroy below resolves to Unity's Object.Destroy, not to this method.
        /// </summary>
        internal void Destroy()
        {
            if (OfficePanel.IsOpenFor(house)) OfficePanel.Close();
            Destroy(gameObject);
        }

        /// <summary>
        /// Example: a house whose boat is owned, that isn't an office yet and whose region's
        /// reputation reaches Rules.OfficeLevel gets only the sign; once converted, the sign goes
        /// and the table and paper come, with chest, clerk and cart dude added for each upgrade
        /// held. The cart dude exists while the upgrade is held (Has) but is paused while it isn't
        /// working, whereas the book exists only while cooperation is working.
        /// </summary>
        internal void Sync()
        {
            bool ownedOffice = Office.IsOffice(house) && LoanEntry.Pledges.Owned(boat);
            if (!ownedOffice && LoanEntry.Pledges.Owned(boat) && MarketEntry.Reputations.Level(Office.Region(house)) >= Rules.OfficeLevel)
            { if (!sign) MakeSign(); }
            else if (sign) { Destroy(sign); sign = null; }
            if (ownedOffice)
            {
                if (!table) MakeTable();
                if (!paper) MakePaper();
            }
            else
            {
                if (table) Destroy(table);
                if (paper) Destroy(paper);
                // Destroy only acts at the end of the frame, so the fields are nulled to make
                // later checks in the same frame see the parts as gone.
                table = paper = null;
            }
            if (ownedOffice && Office.Has(house, OfficeUpgrade.Treasury))
            { if (!chest) MakeChest(); }
            else if (chest) { Destroy(chest); chest = null; }
            if (ownedOffice && Office.Has(house, OfficeUpgrade.Clerk))
            { if (!clerkRoot) MakeClerk(); }
            else if (clerkRoot) { Destroy(clerkRoot); clerkRoot = null; }
            if (ownedOffice && Office.Has(house, OfficeUpgrade.Cart))
            {
                if (!cartDude) MakeCartDude();
                // checked again because MakeCartDude can return without making him.
                if (cartDude) PauseCartDude(!Office.Working(house, OfficeUpgrade.Cart));
            }
            else
            {
                if (cartDude) { Destroy(cartDude); cartDude = null; }
                // with the upgrade gone, a later one searches afresh and starts unpaused, with no
                // stale lists.
                cartSearched = false;
                CartDudePaused = false;
                pausedParts.Clear();
                pausedColliders.Clear();
            }
            if (ownedOffice && Office.Working(house, OfficeUpgrade.Cooperation))
            { if (!book) MakeBook(); }
            else if (book) { Destroy(book); book = null; }
        }

        // the port's mission book, copied over; its button is marked with this office.
        internal GameObject Book { get { return book; } }
        /// <summary>
        /// Copies the port dude's ui_book; the copy is dropped if it holds no mission button,
        /// otherwise that button is marked with this house.
        /// </summary>
        private void MakeBook()
        {
            book = Copy(MissionPart("ui_book")?.gameObject, OfficePart.Book, "trade office book", delegate (GameObject c)
            {
                GPButtonPortMissions missionButton = c.GetComponentInChildren<GPButtonPortMissions>(true);
                if (!missionButton) return false;
                missionButton.gameObject.AddComponent<OfficeBookMark>().house = house;
                return true;
            });
        }

        // the copied cart dude; while the cart upgrade isn't working, everything but his cart is switched off.
        internal GameObject CartDude { get { return cartDude; } }
        internal bool CartDudePaused { get; private set; }
        /// <summary>
        /// Returns at once when he is already in the asked state, so a repeated pause can't
        /// overwrite the lists with an empty set.
        /// </summary>
        private void PauseCartDude(bool paused)
        {
            if (!cartDude || CartDudePaused == paused) return;
            if (paused)
            {
                pausedParts.Clear();
                pausedColliders.Clear();
                // only his direct children are switched off, and only those active now; the child
                // named "cart" stays visible.
                foreach (Transform child in cartDude.transform)
                    if (child.name != "cart" && child.gameObject.activeSelf)
                    {
                        child.gameObject.SetActive(false);
                        pausedParts.Add(child.gameObject);
                    }
                // only colliders on his root object are disabled; colliders further down go with
                // their switched-off children.
                foreach (Collider collider in cartDude.GetComponents<Collider>())
                    if (collider.enabled) { collider.enabled = false; pausedColliders.Add(collider); }
            }
            else
            {
                // each entry is tested first, since a stored object may have been destroyed since
                // it was paused.
                foreach (GameObject part in pausedParts) if (part) part.SetActive(true);
                foreach (Collider collider in pausedColliders) if (collider) collider.enabled = true;
                pausedParts.Clear();
                pausedColliders.Clear();
            }
            CartDudePaused = paused;
        }

        /// <summary>
        /// Returns without marking the search done while the horizon, spot, carrier or its island
        /// scene is missing, so a later Sync tries again. Past those checks the search counts as
        /// done even if it finds nobody, which gives one warning and no dude for the rest of the
        /// visit.
        /// </summary>
        private void MakeCartDude()
        {
            if (cartSearched) return;
            IslandEconomy island = port ? port.island : null;
            IslandHorizon horizon = island ? island.GetComponentInParent<IslandHorizon>() : null;
            OfficePose pose;
            if (!horizon || !OfficeSpots.TryGet(house, OfficePart.CartDude, out pose)) return;
            int carrier = horizon.islandIndex;
            if (!OfficeCarts.Carrier(carrier)) return;
            if (!OfficeCarts.IslandScene(carrier).isLoaded) return;
            cartSearched = true;
            Vector3 ship = boat ? boat.transform.position : transform.position;
            // FindObjectsOfTypeAll also returns inactive objects and assets; a valid scene keeps
            // only scene objects, our own copy under this site is skipped, and of those within 250
            // units of the boat the nearest wins.
            CargoTransportDude dude = Resources.FindObjectsOfTypeAll<CargoTransportDude>()
                .Where(d => d && d.gameObject.scene.IsValid() && !d.transform.IsChildOf(transform) && (d.transform.position - ship).sqrMagnitude < 250f * 250f)
                .OrderBy(d => (d.transform.position - ship).sqrMagnitude).FirstOrDefault();
            if (!dude) { Plugin.Log.LogWarning("Trade office: no cart dude found near the " + LoanEntry.Pledges.Name(house) + " to copy; none this visit."); return; }
            cartDude = Copy(dude.gameObject, OfficePart.CartDude, "trade office cart dude", delegate (GameObject c)
            {
                // speech UI children and every object holding an NPCHitTalker are removed from the
                // copy; each match is tested again because destroying a parent also destroys
                // children still waiting in the list.
                foreach (Transform t in c.GetComponentsInChildren<Transform>(true).Where(t => t.name.IndexOf("speech ui", System.StringComparison.OrdinalIgnoreCase) >= 0).ToList()) if (t) DestroyImmediate(t.gameObject);
                foreach (MonoBehaviour m in c.GetComponentsInChildren<MonoBehaviour>(true).Where(m => m && m.GetType().Name == "NPCHitTalker").ToList()) if (m) DestroyImmediate(m.gameObject);
                CargoTransportDude cart = c.GetComponent<CargoTransportDude>();
                if (!cart) return false;
                // the copy works for the carrier found from the island's horizon.
                cart.carrierIndex = carrier;
                Transform cartTransform = c.transform.Cast<Transform>().FirstOrDefault(t => t.name == "cart");
                OfficePose spot;
                if (cartTransform && OfficeSpots.TryGet(house, OfficePart.Cart, out spot))
                { cartTransform.localPosition = spot.Position; cartTransform.localRotation = spot.Turn; }
                // with the house's content set to "on", the cart is forced visible, renderers
                // included.
                if (cartTransform && Content.House(house)?.Cart == "on")
                {
                    cartTransform.gameObject.SetActive(true);
                    foreach (Renderer renderer in cartTransform.GetComponentsInChildren<Renderer>(true)) renderer.enabled = true;
                }
                // this only sets his own flag; he stays inactive inside Copy's switched-off holder
                // until Copy places and activates him.
                c.SetActive(true);
                return true;
            });
            if (cartDude) Plugin.Log.LogInfo("Trade office: the " + LoanEntry.Pledges.Name(house) + "'s cart dude copied from " + dude.name + " (carrier " + carrier + ").");
        }

        // the clerk: the port dude's model, placed at the office.
        internal GameObject Clerk { get { return clerkRoot; } }
        /// <summary>
        /// Returns without a clerk when the port has no dude, the dude has no animated model, or
        /// the house has no clerk spot.
        /// </summary>
        private void MakeClerk()
        {
            PortDude dude = this.port ? this.port.GetDude() : null;
            Transform model = dude ? dude.GetComponentsInChildren<NPCAnimations>(true).Select(a => a.transform).FirstOrDefault() : null;
            OfficePose pose;
            if (!model || !OfficeSpots.TryGet(house, OfficePart.Clerk, out pose)) return;
            clerkRoot = new GameObject("trade office clerk");
            OfficeSpots.Place(clerkRoot.transform, transform, pose);
            // a saved place wins over the default spot.
            Vector3 spotPosition; Quaternion spotTurn;
            // the default spot is applied first so the clerk still has a place when ClerkSpot
            // finds nothing saved.
            if (ClerkSpot(out spotPosition, out spotTurn)) { clerkRoot.transform.localPosition = spotPosition; clerkRoot.transform.localRotation = spotTurn; }
            // the model is copied in an inactive holder; speech parts and talkers are dropped.
            GameObject holder = new GameObject("trade office hold");
            holder.SetActive(false);
            // the holder is inactive, so the clone's components stay off while it is being
            // trimmed.
            GameObject clone = Object.Instantiate(model.gameObject, holder.transform);
            clone.name = model.name;
            // only the clone's direct children are checked; one goes when its name holds "speech"
            // or it carries an NPCHitTalker.
            foreach (Transform t in clone.transform.Cast<Transform>().ToArray())
            {
                if (t.name.IndexOf("speech", System.StringComparison.OrdinalIgnoreCase) < 0
                    && !t.GetComponents<MonoBehaviour>().Any(m => m && m.GetType().Name == "NPCHitTalker")) continue;
                Object.DestroyImmediate(t.gameObject);
            }
            clone.transform.SetParent(clerkRoot.transform, false);
            // the model keeps the offset and turn it had against the dude, now against the clerk
            // root.
            clone.transform.localPosition = dude.transform.InverseTransformPoint(model.position);
            clone.transform.localRotation = Quaternion.Inverse(dude.transform.rotation) * model.rotation;
            Vector3 srcScale = model.lossyScale, dst = clerkRoot.transform.lossyScale;
            // local scale is the ratio of world scales, so the clone keeps the model's world size:
            // a model at 1.2 under a root at 0.6 gets 2.
            clone.transform.localScale = new Vector3(srcScale.x / dst.x, srcScale.y / dst.y, srcScale.z / dst.z);
            ClerkGuard guard = clerkRoot.AddComponent<ClerkGuard>();
            guard.site = this;
            guard.model = clone.transform;
            guard.kept = new System.Collections.Generic.HashSet<Transform>(clone.GetComponentsInChildren<Transform>(true));
            // the clone has already moved to the clerk root, so only the empty holder is
            // destroyed.
            Object.Destroy(holder);
            clone.SetActive(true);
            ClerkTalk talk = clerkRoot.AddComponent<ClerkTalk>();
            talk.site = this;
            GameObject button = new GameObject("clerk button");
            button.transform.SetParent(clerkRoot.transform, false);
            CapsuleCollider capsule = button.AddComponent<CapsuleCollider>();
            capsule.isTrigger = true;
            // direction 1 is the Y axis; with its centre at 0.9 and height 1.8, the capsule runs
            // from his feet to 1.8 above them.
            capsule.direction = 1;
            capsule.height = 1.8f;
            capsule.radius = 0.3f;
            capsule.center = new Vector3(0f, 0.9f, 0f);
            // a renderer with no materials, switched off, so nothing of it is drawn.
            MeshRenderer nothing = button.AddComponent<MeshRenderer>();
            nothing.sharedMaterials = new Material[0];
            nothing.enabled = false;
            LoanAction action = button.AddComponent<LoanAction>();
            action.action = talk.Clicked;
            action.lookText = "Clerk";
            // the floating text over the head; the shells FitClerkArea makes point to it as well.
            GameObject text = new GameObject(ClerkTextName);
            text.transform.SetParent(clerkRoot.transform, false);
            text.transform.localPosition = new Vector3(0f, 1.25f, 0f);
            // FitClerkArea later moves this text to suit the fitted shells.
            button.AddComponent<ClerkTextAt>().at = text.transform;
        }

        /// <summary>
        /// Drops the clerk and makes him again when the house still has the clerk upgrade; this
        /// checks only the upgrade, not whether the house is still an owned office.
        /// </summary>
        internal void RemakeClerk()
        {
            if (clerkRoot) { Destroy(clerkRoot); clerkRoot = null; }
            if (Office.Has(house, OfficeUpgrade.Clerk)) MakeClerk();
        }

        // The click area fitted to the posed model's skin: each drawn part is cut into pieces of at most
        // ClerkPieceMost corners, each piece becomes a convex shell held by the bone nearest its middle, so it
        // follows his pose. The previous shells are dropped and the capsule goes once shells are made; on failure
        // the area is kept as it was.
        internal void FitClerkArea()
        {
            Transform button = clerkRoot ? clerkRoot.transform.Find("clerk button") : null;
            NPCAnimations animations = clerkRoot ? clerkRoot.GetComponentInChildren<NPCAnimations>(true) : null;
            ClerkGuard guard = clerkRoot ? clerkRoot.GetComponent<ClerkGuard>() : null;
            ClerkTalk talk = clerkRoot ? clerkRoot.GetComponent<ClerkTalk>() : null;
            // nothing is done until the clerk, with his button, model, guard and talk, has been
            // built.
            if (!button || !animations || !guard || !talk) return;
            System.Diagnostics.Stopwatch busy = System.Diagnostics.Stopwatch.StartNew();
            List<Vector3> verts = new List<Vector3>();
            List<int> tris = new List<int>();
            List<int> submeshTris = new List<int>();
            Mesh baked = new Mesh();
            Dictionary<Transform, GameObject> makers = new Dictionary<Transform, GameObject>();
            List<Mesh> meshes = new List<Mesh>();
            int parts = 0, shells = 0, points = 0;
            bool fitted = false;
            // the box starts inside out, so the first point sets both corners.
            Vector3 low = Vector3.one * float.MaxValue, high = -low;
            try
            {
                // false skips renderers on inactive objects.
                foreach (SkinnedMeshRenderer part in animations.GetComponentsInChildren<SkinnedMeshRenderer>(false))
                {
                    if (!part.enabled || !part.gameObject.activeInHierarchy || !part.sharedMesh) continue;
                    // null and repeated bones are dropped; a renderer with no bones left can't
                    // hold a shell and is skipped.
                    Transform[] drivers = (part.bones ?? new Transform[0]).Where(b => b).Distinct().ToArray();
                    if (drivers.Length == 0) continue;
                    // BakeMesh gives the skin in its current pose, so the shells match how he
                    // stands now.
                    part.BakeMesh(baked);
                    baked.GetVertices(verts);
                    parts++;
                    // baked points are in the renderer's space; moved to world space by its position and turn.
                    Vector3[] at = new Vector3[verts.Count];
                    for (int i = 0; i < at.Length; i++) at[i] = part.transform.position + part.transform.rotation * verts[i];
                    submeshTris.Clear();
                    // the triangles of every submesh go into one list; their indexes all point
                    // into the same baked vertex list.
                    for (int sub = 0; sub < baked.subMeshCount; sub++) { baked.GetTriangles(tris, sub); submeshTris.AddRange(tris); }
                    List<List<int>> pieces = new List<List<int>>();
                    // faces are numbered 0 to triangles/3 − 1; each number f uses indexes 3f to
                    // 3f+2.
                    ClerkPieces(at, submeshTris, Enumerable.Range(0, submeshTris.Count / 3).ToList(), pieces);
                    int shell = 0;
                    foreach (List<int> piece in pieces)
                    {
                        List<Vector3> mine = ClerkPiecePoints(at, submeshTris, piece);
                        // a convex shell needs at least four points not all in one plane; smaller
                        // pieces are skipped.
                        if (mine.Count < 4) continue;
                        foreach (Vector3 p in mine) { low = Vector3.Min(low, p); high = Vector3.Max(high, p); }
                        // the area lives on whichever of his bones is nearest its middle.
                        Vector3 middle = Vector3.zero;
                        foreach (Vector3 p in mine) middle += p;
                        middle /= mine.Count;
                        Transform nearest = ClerkBone(drivers, middle);
                        GameObject holding;
                        if (!makers.TryGetValue(nearest, out holding))
                        {
                            // one holder per bone, shared by every shell that bone carries, so the
                            // shells move with his pose.
                            holding = new GameObject("clerk button " + nearest.name);
                            holding.transform.SetParent(nearest, false);
                            MeshRenderer nothing = holding.AddComponent<MeshRenderer>();
                            nothing.sharedMaterials = new Material[0];
                            nothing.enabled = false;
                            makers[nearest] = holding;
                        }
                        // the points go into the holder's space because the collider reads its
                        // mesh there.
                        for (int i = 0; i < mine.Count; i++) mine[i] = holding.transform.InverseTransformPoint(mine[i]);
                        int[] fan = new int[(mine.Count - 2) * 3];
                        // a fan over the points: five points give (0,1,2), (0,2,3), (0,3,4), nine
                        // indexes; a convex collider builds its hull from the vertices, so the fan
                        // only makes the mesh valid.
                        for (int i = 0; i < mine.Count - 2; i++) { fan[i * 3] = 0; fan[i * 3 + 1] = i + 1; fan[i * 3 + 2] = i + 2; }
                        Mesh area = new Mesh();
                        area.name = "trade office clerk area " + part.name + " " + shell++;
                        area.SetVertices(mine);
                        area.triangles = fan;
                        meshes.Add(area);
                        MeshCollider shape = holding.AddComponent<MeshCollider>();
                        shape.convex = true;
                        shape.isTrigger = true;
                        shape.sharedMesh = area;
                        // a hull with no size failed to build; that shape is removed and not
                        // counted.
                        if (shape.bounds.size.sqrMagnitude <= 0f) { DestroyImmediate(shape); continue; }
                        shells++;
                        points += mine.Count;
                    }
                }
                // holders left with no collider are removed; the dictionary is keyed by bone,
                // which is each holder's parent.
                foreach (GameObject gone in makers.Values.ToList()) if (!gone.GetComponent<MeshCollider>()) { makers.Remove(gone.transform.parent); DestroyImmediate(gone); }
                if (shells == 0)
                {
                    Plugin.Log.LogWarning("Trade office: the clerk's click area kept as it was: " + parts + " parts drawn, no shell made.");
                    return;
                }
                Transform text = clerkRoot.transform.Find(ClerkTextName);
                // centred across the fitted box and 70% of the way up it: a box from 0 to 1.8 puts
                // the text at 1.26.
                if (text) text.position = new Vector3((low.x + high.x) * .5f, low.y + (high.y - low.y) * .7f, (low.z + high.z) * .5f);
                foreach (GameObject holding in makers.Values)
                {
                    LoanAction action = holding.AddComponent<LoanAction>();
                    action.action = talk.Clicked;
                    action.lookText = "Clerk";
                    if (text) holding.AddComponent<ClerkTextAt>().at = text;
                    if (guard.kept != null) guard.kept.Add(holding.transform);
                }
                // the previous shells and meshes are destroyed only now that the new ones exist,
                // so a failure leaves the old area working.
                if (guard.holders != null) foreach (GameObject h in guard.holders) if (h) Destroy(h);
                if (guard.area != null) foreach (Mesh m in guard.area) if (m) Destroy(m);
                guard.holders = makers.Values.ToArray();
                guard.area = meshes.ToArray();
                fitted = true;
                // the capsule goes only after a successful fit.
                CapsuleCollider leftover = button.GetComponent<CapsuleCollider>();
                if (leftover) Destroy(leftover);
                Plugin.Log.LogInfo("Trade office: the " + LoanEntry.Pledges.Name(house) + "'s clerk's click area fitted to his model: " + parts + " parts, " + shells + " shells on " + makers.Count + " bones, " + points + " points, " + busy.Elapsed.TotalMilliseconds.ToString("F1") + " ms.");
            }
            catch (System.Exception error)
            {
                Plugin.Log.LogWarning("Trade office: the clerk's click area kept as it was: " + error.Message);
            }
            finally
            {
                // this also runs after the early return with no shells; until fitted is set, the
                // holders and meshes made here are destroyed again.
                Destroy(baked);
                if (!fitted)
                {
                    foreach (GameObject holding in makers.Values) if (holding) DestroyImmediate(holding);
                    foreach (Mesh m in meshes) if (m) Destroy(m);
                }
            }
        }

        // Cut a skin piece into areas until none has more than ClerkPieceMost corners, by halving its faces
        // across the widest direction of their centres. into gets the faces of each area.
        private static void ClerkPieces(Vector3[] at, List<int> tris, List<int> faces, List<List<int>> into)
        {
            System.Collections.Generic.HashSet<int> corners = new System.Collections.Generic.HashSet<int>();
            foreach (int f in faces) { corners.Add(tris[f * 3]); corners.Add(tris[f * 3 + 1]); corners.Add(tris[f * 3 + 2]); }
            // a piece stops splitting when it has at most ClerkPieceMost corners or a single face.
            if (corners.Count <= ClerkPieceMost || faces.Count < 2) { into.Add(faces); return; }
            List<Vector3> centres = faces.Select(f => (at[tris[f * 3]] + at[tris[f * 3 + 1]] + at[tris[f * 3 + 2]]) / 3f).ToList();
            Vector3 low = Vector3.one * float.MaxValue, high = -low;
            foreach (Vector3 c in centres) { low = Vector3.Min(low, c); high = Vector3.Max(high, c); }
            Vector3 span = high - low;
            // the widest axis of the face centres; on a tie x wins over y, and y over z.
            int axis = span.x >= span.y && span.x >= span.z ? 0 : (span.y >= span.z ? 1 : 2);
            List<int> order = Enumerable.Range(0, faces.Count).OrderBy(i => centres[i][axis]).Select(i => faces[i]).ToList();
            // the sorted faces are split into halves: 301 faces give pieces of 150 and 151.
            int half = order.Count / 2;
            ClerkPieces(at, tris, order.GetRange(0, half), into);
            ClerkPieces(at, tris, order.GetRange(half, order.Count - half), into);
        }

        // The piece's corners, each once. Where the piece is thinner than a centimetre along its average face
        // direction, every corner is doubled half a centimetre to either side, so the hull isn't flat.
        private static List<Vector3> ClerkPiecePoints(Vector3[] at, List<int> tris, List<int> faces)
        {
            // corners are kept once per millimetre cell, so points closer than that on one grid
            // cell count once.
            System.Collections.Generic.HashSet<Vector3Int> kept = new System.Collections.Generic.HashSet<Vector3Int>();
            List<Vector3> points = new List<Vector3>();
            Vector3 sum = Vector3.zero;
            foreach (int f in faces)
            {
                Vector3 a = at[tris[f * 3]], b = at[tris[f * 3 + 1]], c = at[tris[f * 3 + 2]];
                // the sum of face cross products, each twice its face's area along its normal,
                // gives the piece's average facing.
                sum += Vector3.Cross(b - a, c - a);
                foreach (Vector3 p in new[] { a, b, c })
                    if (kept.Add(new Vector3Int(Mathf.FloorToInt(p.x * 1000f), Mathf.FloorToInt(p.y * 1000f), Mathf.FloorToInt(p.z * 1000f))))
                        points.Add(p);
            }
            // when the faces cancel out, up is used instead.
            Vector3 direction = sum.sqrMagnitude > 0.000000000001f ? sum.normalized : Vector3.up;
            float bottom = float.MaxValue, top = float.MinValue;
            foreach (Vector3 p in points) { float x = Vector3.Dot(p, direction); bottom = Mathf.Min(bottom, x); top = Mathf.Max(top, x); }
            if (top - bottom < 0.01f)
            {
                int skinned = points.Count;
                // every point is moved half a centimetre one way and a copy added half a
                // centimetre the other: a flat piece of 10 points becomes 20 points a centimetre
                // thick.
                for (int i = 0; i < skinned; i++) { points.Add(points[i] - direction * 0.005f); points[i] += direction * 0.005f; }
            }
            return points;
        }

        // The bone nearest a point, measured to each bone's segment towards its nearest child bone.
        private static Transform ClerkBone(Transform[] bones, Vector3 at)
        {
            // bones must not be empty; FitClerkArea skips renderers with no bones before calling.
            Transform nearest = bones[0];
            float least = float.MaxValue;
            foreach (Transform from in bones)
            {
                Vector3 end = from.position;
                float across = float.MaxValue;
                // the segment runs to the nearest child among the given bones; a bone with no such
                // child is measured as a point.
                foreach (Transform to in bones)
                    if (to != from && to.parent == from)
                    {
                        float length = (to.position - from.position).sqrMagnitude;
                        if (length < across) { across = length; end = to.position; }
                    }
                Vector3 along = end - from.position;
                // the point is projected onto the segment and clamped to its ends: bone at
                // (0,0,0), child at (0,1,0), point (0.2,0.5,0) gives reach 0.5 and squared
                // distance 0.04.
                float reach = along.sqrMagnitude > 0.00000001f ? Mathf.Clamp01(Vector3.Dot(at - from.position, along) / along.sqrMagnitude) : 0f;
                float distance = (at - (from.position + along * reach)).sqrMagnitude;
                if (distance < least) { least = distance; nearest = from; }
            }
            return nearest;
        }

        // The saved place of this office's clerk, if one was stored.
        internal bool ClerkSpot(out Vector3 position, out Quaternion turn)
        {
            position = Vector3.zero;
            turn = Quaternion.identity;
            OfficeState state = World.State?.office;
            int slot = Office.Slot(house) * Office.ClerkSpotValues;
            // each slot holds position x, y, z then turn x, y, z, w; false when no state, no slot
            // for the house, or the array is too short.
            if (state?.clerkSpot == null || slot < 0 || state.clerkSpot.Length < slot + Office.ClerkSpotValues) return false;
            turn = new Quaternion(state.clerkSpot[slot + 3], state.clerkSpot[slot + 4], state.clerkSpot[slot + 5], state.clerkSpot[slot + 6]);
            // an all-zero turn isn't a rotation, so it counts as never saved; callers must ignore
            // the outs when false is returned.
            if (turn.x == 0f && turn.y == 0f && turn.z == 0f && turn.w == 0f) return false;
            position = new Vector3(state.clerkSpot[slot], state.clerkSpot[slot + 1], state.clerkSpot[slot + 2]);
            return true;
        }

        // Remember wherever the clerk ended up.
        internal void SaveClerkSpot()
        {
            if (!clerkRoot) return;
            OfficeState state = Office.State;
            // Office.Fit is given the length needed for every slot before this house's values are
            // written.
            Office.Fit(ref state.clerkSpot, Office.SlotCount(state) * Office.ClerkSpotValues);
            int slot = Office.Slot(house) * Office.ClerkSpotValues;
            // local values, measured against this site, which is where ClerkSpot's values are
            // applied.
            Vector3 position = clerkRoot.transform.localPosition;
            Quaternion turn = clerkRoot.transform.localRotation;
            state.clerkSpot[slot] = position.x;
            state.clerkSpot[slot + 1] = position.y;
            state.clerkSpot[slot + 2] = position.z;
            state.clerkSpot[slot + 3] = turn.x;
            state.clerkSpot[slot + 4] = turn.y;
            state.clerkSpot[slot + 5] = turn.z;
            state.clerkSpot[slot + 6] = turn.w;
        }

        // The clerk's saved look; where there is none, an outfit picked for the region once and then kept.
        internal void Dress(Transform model)
        {
            string[] looks = World.State?.office?.clerkLook;
            int slot = Office.Slot(house);
            // a saved look wins when Apply accepts it; otherwise the outfit below is used.
            if (looks != null && slot >= 0 && slot < looks.Length && looks[slot] != null && ClerkLook.Apply(model, looks[slot])) return;
            System.Collections.Generic.IList<TraderOutfits.Outfit> outfits = VisibleTraderEntry.TraderOutfits.Outfits;
            if (outfits.Count == 0) return;
            OfficeState state = Office.State;
            int index = Office.Slot(house);
            // stored as kind + 1, so 0 means none picked yet.
            int kind = state.clerkOutfit[index] - 1;
            if (kind < 0 || kind >= outfits.Count)
            {
                System.Collections.Generic.HashSet<int> taken = new System.Collections.Generic.HashSet<int>();
                int wharf = WharfKeeper.Outfit(house);
                // the wharf keeper's outfit is taken, so the clerk won't match him.
                if (wharf >= 0) taken.Add(wharf);
                kind = Rules.PickOutfit(Office.Region(house),
                    outfits.Select(o => o.Kind).ToList(),
                    taken, Random.value * 0.999999);
                // stored once, e.g. kind 2 is saved as 3, so the same outfit comes back next time.
                state.clerkOutfit[index] = kind + 1;
            }
            if (kind >= 0 && VisibleTraderEntry.TraderOutfits.DressWhole(model, kind))
                Plugin.Log.LogInfo("Trade office: the " + LoanEntry.Pledges.Name(house) + "'s clerk wears outfit " + kind + " (" + outfits[kind].From + ").");
        }

        // Copies an object in an inactive holder, drops its outlines, lets prepare adjust it and places it at
        // the office's spot for the part.
        private GameObject Copy(GameObject source, OfficePart part, string name, System.Func<GameObject, bool> prepare = null)
        {
            OfficePose pose;
            // Returns null when there is no source or no spot for this part.
            if (!source || !OfficeSpots.TryGet(house, part, out pose)) return null;
            GameObject holder = new GameObject("trade office hold");
            // the copy is made under an inactive holder, so its components don't start while it is
            // being changed.
            holder.SetActive(false);
            GameObject copy = Instantiate(source, holder.transform);
            copy.name = name;
            foreach (Outline outline in copy.GetComponentsInChildren<Outline>(true)) DestroyImmediate(outline);
            // a false from prepare drops the copy with its holder and returns null.
            if (prepare != null && !prepare(copy)) { Destroy(holder); return null; }
            OfficeSpots.Place(copy.transform, transform, pose);
            Destroy(holder);
            // the holder is destroyed after Place, and the copy is switched on last.
            copy.SetActive(true);
            return copy;
        }

        // A named part of the port dude's mission UI.
        private Transform MissionPart(string name)
        {
            // Returns null when the port, its dude or the "mission UI" object under him is
            // missing.
            PortDude dude = port ? port.GetDude() : null;
            Transform ui = dude ? dude.GetComponentsInChildren<Transform>(true).FirstOrDefault(x => x.name == "mission UI") : null;
            if (!ui) return null;
            return ui.GetComponentsInChildren<Transform>(true).FirstOrDefault(x => x.name == name);
        }

        private void MakeSign()
        {
            // the boat's purchase UI, read from its purchaseUI field; no sign without it.
            GameObject purchaseUI = Fields.Get<GameObject>(boat, "purchaseUI");
            if (!purchaseUI) return;
            bool was = purchaseUI.activeSelf;
            // the original's active state is restored in finally, even if copying throws.
            purchaseUI.SetActive(false);
            try
            {
                sign = Copy(purchaseUI, OfficePart.Sign, "trade office sign", delegate (GameObject c)
                {
                    // the purchase button is swapped for a LoanAction that calls ClickSign.
                    GPButtonPurchaseBoat button = c.GetComponentInChildren<GPButtonPurchaseBoat>(true);
                    if (!button) return false;
                    GameObject plate = button.gameObject;
                    DestroyImmediate(button);
                    signButton = plate.AddComponent<LoanAction>();
                    signButton.action = ClickSign;
                    signButton.lookText = "";
                    // the label sits beside the plate; the other text shows the price
                    TextMesh[] texts = c.GetComponentsInChildren<TextMesh>(true);
                    signLabel = texts.FirstOrDefault(t => t.transform.parent == plate.transform.parent);
                    signText = texts.FirstOrDefault(t => t != signLabel);
                    if (signText)
                    {
                        LoanTextFit fit = signText.gameObject.AddComponent<LoanTextFit>();
                        fit.originalScale = signText.transform.localScale;
                        fit.maxWidth = 0.4f;
                    }
                    // the copy is dropped when it has no price text.
                    return signText;
                });
            }
            finally { purchaseUI.SetActive(was); }
            // the timer is zeroed and the text filled at once rather than waiting for Update.
            signTimer = 0f;
            UpdateSign();
        }

        private void ClickSign()
        {
            if (UISoundPlayer.instance) UISoundPlayer.instance.PlayUIClickSound();
            // the house becomes an office through Office.Convert; the next Sync swaps the sign for
            // the office parts.
            Office.Convert(house);
        }

        private void UpdateSign()
        {
            if (!sign || !signText) return;
            int region = Office.Region(house);
            string refusal = Office.ConvertRefusal(house);
            // with no refusal, or only a lack of gold, the price from Rules.OfficePrice is shown;
            // a refusal starting "Needs " that mentions reputation becomes the region's name and
            // level; any other refusal is shown in lower case.
            signText.text = "TRADE OFFICE\n\n"
                + (refusal == null || refusal == "Not enough gold" ? Rules.OfficePrice(boat.price).ToString() + " gold" :
                   refusal.StartsWith("Needs ", System.StringComparison.Ordinal) && refusal.Contains("reputation") ? "needs " + BookUI.RegionName(region) + " rep. " + Rules.OfficeLevel :
                   refusal.ToLowerInvariant());
            if (signLabel) signLabel.text = "Convert";
        }

        // The table prefab chosen for this office, copied over as scenery.
        private void MakeTable()
        {
            GameObject[] directory = PrefabsDirectory.instance ? PrefabsDirectory.instance.directory : null;
            int index = OfficeSpots.TablePrefab(house);
            // Returns when there is no prefab directory or the chosen index is outside it or
            // empty.
            if (directory == null || index < 0 || index >= directory.Length || !directory[index]) return;
            table = Copy(directory[index], OfficePart.Table, "trade office table", delegate (GameObject c)
            {
                StripToScenery(c);
                return true;
            });
        }

        // Strips a copy down to what it looks like: behaviours, joints and rigidbodies go over up to four
        // passes; colliders become solid and everything is moved to the default layer.
        internal static void StripToScenery(GameObject c)
        {
            for (int pass = 0; pass < 4; pass++)
            {
                // behaviours go in reverse order and over repeated passes, because Unity refuses
                // to remove a component another one still requires; joints go before rigidbodies
                // for the same reason.
                foreach (MonoBehaviour behaviour in c.GetComponentsInChildren<MonoBehaviour>(true).Reverse()) DestroyImmediate(behaviour);
                foreach (Joint joint in c.GetComponentsInChildren<Joint>(true)) DestroyImmediate(joint);
                foreach (Rigidbody body in c.GetComponentsInChildren<Rigidbody>(true)) DestroyImmediate(body);
                // the passes stop early once no behaviour is left.
                if (c.GetComponentsInChildren<MonoBehaviour>(true).Length == 0) break;
            }
            // colliders are made solid and every object is moved to layer 0.
            foreach (Collider part in c.GetComponentsInChildren<Collider>(true)) { part.isTrigger = false; part.gameObject.layer = 0; }
            foreach (Transform part in c.GetComponentsInChildren<Transform>(true)) part.gameObject.layer = 0;
        }

        private void MakePaper()
        {
            // the mission paper's buttons open this house's office panel.
            paper = Copy(MissionPart("mission_details_UI_bg_001")?.gameObject, OfficePart.Paper, "trade office paper", delegate (GameObject c)
            {
                // every mission button on the copy is swapped for a LoanAction that opens this
                // house's office panel.
                foreach (GPButtonPortMissions missionButton in c.GetComponentsInChildren<GPButtonPortMissions>(true))
                {
                    GameObject where = missionButton.gameObject;
                    DestroyImmediate(missionButton);
                    LoanAction action = where.AddComponent<LoanAction>();
                    action.action = delegate { if (UISoundPlayer.instance) UISoundPlayer.instance.PlayUIClickSound(); OfficePanel.Open(house); };
                    action.lookText = "Trade office";
                }
                // the copy is dropped when it had no mission button to swap.
                return c.GetComponentInChildren<LoanAction>(true);
            });
        }

        private void MakeChest()
        {
            chest = Copy(MissionPart("moneychest")?.gameObject, OfficePart.Chest, "trade office chest", delegate (GameObject c)
            {
                // the exchange button is kept and marked with this house; the copy is dropped
                // without it.
                CurrencyExchangeUIButton button = c.GetComponentInChildren<CurrencyExchangeUIButton>(true);
                if (!button) return false;
                button.gameObject.AddComponent<OfficeBox>().house = house;
                // every renderer is switched on so the chest shows.
                foreach (Renderer renderer in c.GetComponentsInChildren<Renderer>(true)) renderer.enabled = true;
                return true;
            });
        }

        // With the sign up, its text is refreshed twice a second.
        private void Update()
        {
            // unscaled time keeps the refresh going while the game's time scale is zero; the timer
            // only runs while the sign exists.
            if (!sign || (signTimer -= Time.unscaledDeltaTime) > 0f) return;
            signTimer = 0.5f;
            UpdateSign();
        }
    }
}
