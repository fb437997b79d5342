/*
 * Registers the mod's Harmony patches on game methods. Each nested class patches a single game
 * method and forwards to several feature patch classes, so the order in which features run on that
 * method is set in one place. Within a handler, features run in call order. Across handlers, order
 * is set by Harmony priorities and by HarmonyBefore/HarmonyAfter on other mods' IDs. Where several
 * features need Harmony's single __state value, a small State struct carries one field per feature
 * from prefix to postfix or finalizer. Finalizers pass the exception from one feature finalizer to
 * the next, and the Failed helper logs a feature finalizer that throws.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>
    /// Holds no state of its own; Harmony finds the nested classes through their HarmonyPatch
    /// attributes.
    /// </summary>
    internal static class Hooks
    {
        /// <summary>
        /// Used only by the combining finalizers when a feature finalizer throws while an exception
        /// is already in flight. The failure is logged and does not replace the exception being
        /// handled. The null-conditional skips logging if Plugin.Log has not been assigned.
        /// </summary>
        internal static void Failed(Exception e, string handler)
        {
            Plugin.Log?.LogError($"Error while running patch {handler}: {e}");
        }

        /// <summary>
        /// The trader-template prefix needs an explicit HarmonyPrefix attribute because its name is
        /// not Prefix. Priority.First makes it run ahead of default-priority prefixes, including
        /// BeginLoadPatch's.
        /// </summary>
        [HarmonyPatch(typeof(SaveLoadManager), "LoadGame")]
        internal static class SaveLoadManagerLoadGame
        {
            [HarmonyPrefix, HarmonyPriority(Priority.First)]
            static void PrefixFirst() => TraderTemplatesLoadPatch.Prefix();
            static void Prefix() => BeginLoadPatch.Prefix();
            static void Postfix() => BeginLoadPatch.Postfix();
        }

        [HarmonyPatch]
        internal static class SaveLoadManagerDoSaveGame
        {
            /// <summary>
            /// One field per feature, since Harmony passes a single __state between this class's
            /// prefix and finalizer.
            /// </summary>
            internal struct State { internal bool book; internal List<SaveableObject> seized; }
            /// <summary>
            /// DoSaveGame is an iterator, so the patch goes on its enumerator's MoveNext. The
            /// prefix, finalizer and transpiler therefore apply to each step of the save routine
            /// rather than once per call.
            /// </summary>
            static MethodBase TargetMethod() => AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(SaveLoadManager), "DoSaveGame"));
            static void Prefix(out State __state)
            {
                // Assigns the whole struct before its fields are passed as out arguments, so each
                // field starts at its default before its feature writes it.
                __state = new State();
                TradeBookSavePatch.Prefix(out __state.book);
                SeizedSavePatch.Prefix(out __state.seized);
            }
            static Exception Finalizer(Exception __exception, State __state)
            {
                // With no exception, the two finalizers are chained directly. The result of
                // TradeBookSavePatch becomes the input of SeizedSavePatch, and if either throws,
                // that exception leaves this finalizer.
                if (__exception == null)
                    return SeizedSavePatch.Finalizer(TradeBookSavePatch.Finalizer(null, __state.book), __state.seized);
                // When an exception is in flight, each feature finalizer is wrapped on its own. If
                // one throws, it is logged, combined keeps its previous value, and the other
                // finalizer still runs.
                var combined = __exception;
                try { combined = TradeBookSavePatch.Finalizer(combined, __state.book); }
                catch (Exception e) { Failed(e, nameof(TradeBookSavePatch)); }
                try { combined = SeizedSavePatch.Finalizer(combined, __state.seized); }
                catch (Exception e) { Failed(e, nameof(SeizedSavePatch)); }
                // Returning null would suppress the exception and returning it rethrows it, so the
                // last feature finalizer decides.
                return combined;
            }
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
                => UninstallSavePatch.Transpiler(instructions);
        }

        [HarmonyPatch(typeof(CrateSealUI), "ShowUI")]
        internal static class CrateSealUIShowUI
        {
            static void Prefix() => UnbundleCratePatch.Prefix();
            /// <summary>
            /// Harmony binds the crate argument by the original parameter name.
            /// </summary>
            static void Postfix(CrateSealUI __instance, ShipItemCrate crate) => SealPromptPatch.Postfix(__instance, crate);
        }

        [HarmonyPatch(typeof(CurrencyExchangeUI), "OpenUI")]
        internal static class CurrencyExchangeUIOpenUI
        {
            static void Postfix(CurrencyExchangeUI __instance)
            {
                // Every feature postfix is called in this order on each open; none of them can
                // stop the others short of throwing.
                FxBoothOpenPatch.Postfix(__instance);
                FxQuantityOpenPatch.Postfix(__instance);
                BottomryPageOpenPatch.Postfix(__instance);
                OfficeTreasuryOpenPatch.Postfix(__instance);
            }
        }

        [HarmonyPatch(typeof(CurrencyExchangeUI), "UpdateTexts")]
        internal static class CurrencyExchangeUIUpdateTexts
        {
            static void Postfix(CurrencyExchangeUI __instance) => FxBoothTextPatch.Postfix(__instance);
            /// <summary>
            /// Priority.Last runs the bottomry text after default-priority postfixes, including
            /// FxBoothTextPatch above, so its text is written last.
            /// </summary>
            [HarmonyPostfix, HarmonyPriority(Priority.Last)]
            static void PostfixLast(CurrencyExchangeUI __instance) => BottomryPageTextPatch.Postfix(__instance);
        }

        [HarmonyPatch(typeof(CurrencyExchangeUIButton), "OnActivate")]
        internal static class CurrencyExchangeUIButtonOnActivate
        {
            [HarmonyPrefix, HarmonyPriority(Priority.First)]
            static bool PrefixFirst(CurrencyExchangeUIButton __instance)
            {
                // Only BottomryPageClickPatch decides whether OnActivate runs.
                // OfficeTreasuryClickPatch's prefix is still called when run is false.
                bool run = BottomryPageClickPatch.Prefix(__instance);
                OfficeTreasuryClickPatch.Prefix(__instance);
                return run;
            }

            /// <summary>
            /// This prefix runs after PrefixFirst. The booth location is captured into __state
            /// before FxQuantityClickPatch decides whether the original runs.
            /// </summary>
            static bool Prefix(CurrencyExchangeUIButton __instance, out int? __state)
            {
                FxBoothLocationPatch.Prefix(__instance, out __state);
                return FxQuantityClickPatch.Prefix(__instance);
            }

            static Exception Finalizer(Exception __exception, int? __state)
            {
                // The booth finalizer's result is handed to the office treasury finalizer, so the
                // treasury finalizer has the last word on the exception.
                if (__exception == null)
                    return OfficeTreasuryClickPatch.Finalizer(FxBoothLocationPatch.Finalizer(null, __state));
                var combined = __exception;
                // Same isolation as in the save finalizer: a throwing feature finalizer is logged
                // and the other still runs.
                try { combined = FxBoothLocationPatch.Finalizer(combined, __state); }
                catch (Exception e) { Failed(e, nameof(FxBoothLocationPatch)); }
                try { combined = OfficeTreasuryClickPatch.Finalizer(combined); }
                catch (Exception e) { Failed(e, nameof(OfficeTreasuryClickPatch)); }
                return combined;
            }
        }

        [HarmonyPatch(typeof(EconomyUI), "CloseUI")]
        internal static class EconomyUICloseUI
        {
            /// <summary>
            /// TradeBookClosePatch is called both before and after CloseUI, once in the prefix and
            /// once in the postfix.
            /// </summary>
            static void Prefix() => TradeBookClosePatch.Prefix();
            static void Postfix(EconomyUI __instance)
            {
                TradeBookClosePatch.Postfix();
                TradeQuoteClosePatch.Postfix(__instance);
                OfficeBookClosePatch.Postfix();
            }
        }

        [HarmonyPatch(typeof(EconomyUI), "OpenUI")]
        internal static class EconomyUIOpenUI
        {
            /// <summary>
            /// CartSessionPatch and OfficeBookOpenPatch run whatever PrepareTradePatch returns.
            /// Only PrepareTradePatch's result decides whether OpenUI runs.
            /// </summary>
            static bool Prefix(EconomyUI __instance)
            {
                CartSessionPatch.Prefix(__instance);
                bool run = PrepareTradePatch.Prefix();
                OfficeBookOpenPatch.Prefix();
                return run;
            }

            /// <summary>
            /// Priority.First puts the trade-book postfix ahead of the default-priority Postfix
            /// below and of other default postfixes.
            /// </summary>
            [HarmonyPostfix, HarmonyPriority(Priority.First)]
            static void PostfixFirst(EconomyUI __instance) => TradeBookOpenPatch.Postfix(__instance);

            static void Postfix(EconomyUI __instance)
            {
                FxChronosBookPatch.Postfix(__instance);
                TradeBookHealthPatch.Postfix(__instance);
                TradeQuoteOpenPatch.Postfix(__instance);
            }
        }

        /// <summary>
        /// The explicit parameter type list selects the OnAltActivate overload that takes a
        /// GoPointer.
        /// </summary>
        [HarmonyPatch(typeof(GoPointerButton), "OnAltActivate", new Type[] { typeof(GoPointer) })]
        internal static class GoPointerButtonOnAltActivate
        {
            // TarpTiePatch's result decides whether the original alt-activate runs.
            static bool Prefix(GoPointerButton __instance, GoPointer activatingPointer)
                => TarpTiePatch.Prefix(__instance, activatingPointer);
            static void Postfix(GoPointerButton __instance, GoPointer activatingPointer)
            {
                // Postfixes are still called when the prefix skipped the original, so these
                // features run on every alt-activate.
                UnbundlePatch.Postfix(__instance, activatingPointer);
                PalletItemSnapPatch.Postfix(__instance, activatingPointer);
            }
        }

        [HarmonyPatch(typeof(GoPointer), "DropItem")]
        internal static class GoPointerDropItem
        {
            /// <summary>
            /// Carries the brace flag and the cargo item from prefix to postfix.
            /// </summary>
            internal struct State { internal bool brace; internal ShipItem cargo; }
            static bool Prefix(GoPointer __instance, out State __state)
            {
                __state = new State();
                // Only the brace result can skip DropItem; the cargo placement prefix still
                // records its item either way.
                bool run = PoleBraceDropPatch.Prefix(__instance, out __state.brace);
                CargoPlacementPatch.Prefix(__instance, out __state.cargo);
                return run;
            }
            static void Postfix(State __state)
            {
                PoleBraceDropPatch.Postfix(__state.brace);
                CargoPlacementPatch.Postfix(__state.cargo);
            }
        }

        [HarmonyPatch(typeof(GoPointer), "LateUpdate")]
        internal static class GoPointerLateUpdate
        {
            /// <summary>
            /// All three pointer prefixes run each LateUpdate before the original, in this order.
            /// </summary>
            static void Prefix(GoPointer __instance)
            {
                PoleBracePointerPatch.Prefix(__instance);
                PoleLeanPointerPatch.Prefix(__instance);
                RodUnblockedDropPatch.Prefix(__instance);
            }

            /// <summary>
            /// HarmonyAfter orders this postfix after any patch registered under that Harmony ID,
            /// so these features see the pointer state that patch leaves.
            /// </summary>
            [HarmonyAfter("com.melterio.defthands")]
            static void Postfix(GoPointer __instance)
            {
                PoleBracePointerPatch.Postfix();
                PoleKeysPatch.Postfix(__instance);
                PoleLeanPointerPatch.Postfix();
                PalletPointerPatch.Postfix(__instance);
                TarpAimPatch.Postfix(__instance);
            }

            /// <summary>
            /// Only the pole brace feature takes part in the exception; its return value is what
            /// the game sees.
            /// </summary>
            static Exception Finalizer(Exception __exception)
                => PoleBracePointerPatch.Finalizer(__exception);
        }

        [HarmonyPatch(typeof(GoPointer), "PickUpItem")]
        internal static class GoPointerPickUpItem
        {
            /// <summary>
            /// Harmony binds item by the original parameter name.
            /// </summary>
            static void Prefix(PickupableItem item) => CoverPickupPatch.Prefix(item);

            [HarmonyAfter("com.melterio.defthands")]
            static void Postfix(GoPointer __instance, PickupableItem item)
            {
                PoleDeftPickupPatch.Postfix(item);
                PackHoldPatch.Postfix(__instance, item);
            }
        }

        [HarmonyPatch(typeof(GoPointer), "Zoom")]
        internal static class GoPointerZoom
        {
            /// <summary>A wheel that leant the held rod this frame does not zoom as well.</summary>
            static bool Prefix() => !WoodPoles.KeepScroll;
        }

        /// <summary>
        /// The postfix receives __result by reference, so the warehouse reach feature can change
        /// whether a good counts as valid.
        /// </summary>
        [HarmonyPatch(typeof(IslandMarketWarehouseArea), "IsGoodValid")]
        internal static class IslandMarketWarehouseAreaIsGoodValid
        {
            static void Postfix(IslandMarketWarehouseArea __instance, Good good, ref bool __result)
                => WarehouseReachPatch.Postfix(__instance, good, ref __result);
        }

        [HarmonyPatch(typeof(ItemRigidbody), "FixedUpdate")]
        internal static class ItemRigidbodyFixedUpdate
        {
            /// <summary>
            /// PoleBraceStepPatch's result decides whether the original FixedUpdate runs. Both
            /// carry postfixes are still called afterwards.
            /// </summary>
            static bool Prefix(ItemRigidbody __instance) => PoleBraceStepPatch.Prefix(__instance);

            static void Postfix(ItemRigidbody __instance)
            {
                PoleCarryStepPatch.Postfix(__instance);
                PalletCarryStepPatch.Postfix(__instance);
            }

            /// <summary>
            /// The IL rewrite applies to the method body itself, independent of the prefix and
            /// postfix.
            /// </summary>
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
                => CleanupDebtPatch.Transpiler(instructions);
        }

        [HarmonyPatch(typeof(LookUI), "ShowLookText")]
        internal static class LookUIShowLookText
        {
            /// <summary>
            /// The triple-underscore parameters are injected by Harmony from the LookUI private
            /// fields controlsText and hintText.
            /// </summary>
            static void Postfix(LookUI __instance, GoPointerButton button, TextMesh ___controlsText, TextMesh ___hintText)
            {
                PlankLookUIPatch.Postfix(__instance, button, ___controlsText, ___hintText);
                RodPointedHintPatch.Postfix(__instance, button);
                NailedCargoControlsPatch.Postfix(__instance, button, ___controlsText);
                TarpKnotHint.Postfix(__instance, button, ___controlsText);
            }

            /// <summary>
            /// Runs after default-priority postfixes, including the one above, so the clerk text is
            /// applied last.
            /// </summary>
            [HarmonyPostfix, HarmonyPriority(Priority.Last)]
            static void PostfixLast(LookUI __instance, GoPointerButton button) => ClerkLookTextPatch.Postfix(__instance, button);
        }

        [HarmonyPatch(typeof(MissionListUI), "EnablePortMissionUI")]
        internal static class MissionListUIEnablePortMissionUI
        {
            /// <summary>
            /// PrepareMissionsPatch's result decides whether EnablePortMissionUI runs. The postfix
            /// features are called either way.
            /// </summary>
            static bool Prefix() => PrepareMissionsPatch.Prefix();

            static void Postfix(MissionListUI __instance, PortDude dude)
            {
                PortCapacityOpenPatch.Postfix(__instance, dude);
                BoardOpenPatch.Postfix(__instance);
                LedgerOfficePatch.Postfix(__instance);
            }
        }

        [HarmonyPatch(typeof(PickupableItem), "OnScroll")]
        internal static class PickupableItemOnScroll
        {
            /// <summary>
            /// WoodPoles.Scroll's return decides whether the item's own scroll handling runs.
            /// </summary>
            static bool Prefix(PickupableItem __instance, float input) => WoodPoles.Scroll(__instance, input);
        }

        [HarmonyPatch(typeof(PortDude), "ActivateMissionListUI")]
        internal static class PortDudeActivateMissionListUI
        {
            /// <summary>
            /// HarmonyBefore orders this prefix ahead of any prefix from that Harmony ID.
            /// </summary>
            [HarmonyBefore("com.example.missionrework")]
            static void Prefix(PortDude __instance, bool openEconomyUI)
                => OfficeOpenPatch.Prefix(__instance, openEconomyUI);

            /// <summary>
            /// __originalMethod is injected so the transpiler can inspect the method it rewrites.
            /// </summary>
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, System.Reflection.MethodBase __originalMethod)
                => PortReputationQueriesPatch.Transpiler(instructions, __originalMethod);
        }

        [HarmonyPatch(typeof(PrefabsDirectory), "Start")]
        internal static class PrefabsDirectoryStart
        {
            /// <summary>
            /// Runs before PrefabsDirectory.Start, so both registrations happen before the original
            /// start-up code.
            /// </summary>
            static void Prefix(PrefabsDirectory __instance)
            {
                PlankRegistrationPatch.Prefix(__instance);
                CargoManualRegistrationPatch.Prefix(__instance);
            }
        }

        [HarmonyPatch(typeof(SaveablePrefab), "Load")]
        internal static class SaveablePrefabLoad
        {
            /// <summary>
            /// The office cart feature sees the saved data before the prefab loads it; the other
            /// two features act on the loaded instance afterwards.
            /// </summary>
            static void Prefix(SavePrefabData data) => OfficeCartLoadPatch.Prefix(data);

            static void Postfix(SaveablePrefab __instance)
            {
                PlankLoadPatch.Postfix(__instance);
                CargoLoadPatch.Postfix(__instance);
            }
        }

        [HarmonyPatch(typeof(ShipItem), "DestroyItem")]
        internal static class ShipItemDestroyItem
        {
            /// <summary>
            /// record and fallback carry values from the default prefix to the matching postfixes.
            /// </summary>
            internal struct State { internal int record; internal int fallback; }
            static void Prefix(ShipItem __instance, out State __state)
            {
                __state = new State();
                RetireCargoRecordPatch.Prefix(__instance, out __state.record);
                RemovalFallbackPatch.Prefix(__instance, out __state.fallback);
                // CoverRemovePatch keeps no state, so it has no postfix.
                CoverRemovePatch.Prefix(__instance);
            }
            /// <summary>
            /// Priority.Last and __runOriginal let the pole and pallet features see whether an
            /// earlier prefix has already cancelled the destruction.
            /// </summary>
            [HarmonyPrefix, HarmonyPriority(Priority.Last)]
            static void PrefixLast(ShipItem __instance, bool __runOriginal)
            {
                PoleRemovePatch.Prefix(__instance, __runOriginal);
                PalletRemovePatch.Prefix(__instance, __runOriginal);
            }
            [HarmonyPostfix, HarmonyPriority(Priority.First)]
            static void PostfixFirst(ShipItem __instance, State __state, bool __runOriginal)
                => RemovalFallbackPatch.Postfix(__instance, __state.fallback, __runOriginal);

            static void Postfix(State __state, bool __runOriginal)
                => RetireCargoRecordPatch.Postfix(__state.record, __runOriginal);
        }

        /// <summary>
        /// new Type[0] selects the parameterless OnAltActivate overload.
        /// </summary>
        [HarmonyPatch(typeof(ShipItemHammer), "OnAltActivate", new Type[0])]
        internal static class ShipItemHammerOnAltActivate
        {
            /// <summary>
            /// Runs before other prefixes, including any from the named Harmony ID. The item is
            /// captured in __state before anything can change what the hammer points at.
            /// </summary>
            [HarmonyPrefix, HarmonyPriority(Priority.First), HarmonyBefore("com.example.sailwind.nudge")]
            static void PrefixFirst(ShipItemHammer __instance, out ShipItem __state)
                => TarpUnnailPatch.Prefix(__instance, out __state);
            /// <summary>
            /// PlankHammerPatch gets __runOriginal so it can take into account a skip requested by
            /// an earlier prefix, and its result can skip the original.
            /// </summary>
            static bool Prefix(ShipItemHammer __instance, bool __runOriginal)
                => PlankHammerPatch.Prefix(__instance, __runOriginal);
            static void Postfix(ShipItem __state) => TarpUnnailPatch.Postfix(__state);
        }

        [HarmonyPatch(typeof(ShipItem), "OnPickup")]
        internal static class ShipItemOnPickup
        {
            /// <summary>
            /// These two prefixes act before the pickup. Plank, pole and cargo features act after
            /// it, and PolePickupPatch takes part on both sides.
            /// </summary>
            static void Prefix(ShipItem __instance)
            {
                PolePickupPatch.Prefix(__instance);
                PalletPickupPatch.Prefix(__instance);
            }

            static void Postfix(ShipItem __instance)
            {
                PlankPickupPatch.Postfix(__instance);
                PolePickupPatch.Postfix(__instance);
                CargoPickupPatch.Postfix(__instance);
            }
        }

        [HarmonyPatch(typeof(Shipyard), "DischargeShip")]
        internal static class ShipyardDischargeShip
        {
            /// <summary>
            /// The prefix stores a GameObject in __state for the wharf feature's postfix.
            /// </summary>
            static void Prefix(Shipyard __instance, out GameObject __state) => WharfYardReleasePatch.Prefix(__instance, out __state);

            static void Postfix(Shipyard __instance, GameObject __state, bool __runOriginal)
            {
                // The rental yard postfix is called before the wharf release postfix. The wharf
                // release postfix is told whether DischargeShip actually ran.
                RentalYardDischargePatch.Postfix(__instance);
                WharfYardReleasePatch.Postfix(__instance, __state, __runOriginal);
            }
        }

        [HarmonyPatch(typeof(Shopkeeper), "GetPrice")]
        internal static class ShopkeeperGetPrice
        {
            /// <summary>
            /// BulkDiscountPatch can set __result and skip the original price computation.
            /// </summary>
            static bool Prefix(Shopkeeper __instance, ShipItem item, ref int __result)
                => BulkDiscountPatch.Prefix(__instance, item, ref __result);

            /// <summary>
            /// Postfixes run whether or not the original ran, so the opened-cargo adjustment
            /// applies to either a discounted or a computed price.
            /// </summary>
            static void Postfix(ShipItem item, ref int __result)
                => OpenedCargoShopPatch.Postfix(item, ref __result);

            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, System.Reflection.MethodBase __originalMethod)
                => LocalRetailReputationPatch.Transpiler(instructions, __originalMethod);
        }

        [HarmonyPatch(typeof(StartMenu), "LateUpdate")]
        internal static class StartMenuLateUpdate
        {
            static bool Prefix(bool __runOriginal)
            {
                // The non-short-circuit & calls both escape prefixes every frame. For example, if
                // __runOriginal is false, Rental is called with false, run becomes false, and
                // Office is also called with false, so the result is false. If Rental returns
                // false, Office is called with false and the original is skipped.
                bool run = __runOriginal & RentalPanelEscapePatch.Prefix(__runOriginal);
                return run & OfficePanelEscapePatch.Prefix(run);
            }
        }

        [HarmonyPatch(typeof(StartMenu), "StartNewGame")]
        internal static class StartMenuStartNewGame
        {
            /// <summary>
            /// Priority.First runs both resets ahead of other prefixes on StartNewGame, with
            /// NewGamePatch before the trader templates.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            static void Prefix() { NewGamePatch.Prefix(); TraderTemplatesNewGamePatch.Prefix(); }
        }

        [HarmonyPatch(typeof(TavernRumorsDude), "Awake")]
        internal static class TavernRumorsDudeAwake
        {
            static void Postfix(TavernRumorsDude __instance)
            {
                // Both features act once the tavern NPC's own Awake has finished.
                LoanTutorialTemplatePatch.Postfix(__instance);
                TraderBubbleLookPatch.Postfix(__instance);
            }
        }

        [HarmonyPatch(typeof(TavernRumorsDude), "ClickDrinkButton")]
        internal static class TavernRumorsDudeClickDrinkButton
        {
            /// <summary>
            /// The drink is read from the private currentDrink field before the click is handled.
            /// DemandAskPatch keeps a flag for its postfix, which is also told whether the original
            /// ran.
            /// </summary>
            static void Prefix(ShipItemBottle ___currentDrink, out bool __state)
            {
                DemandAskPatch.Prefix(___currentDrink, out __state);
                RumorDrinkPatch.Prefix(___currentDrink);
            }

            static void Postfix(TavernRumorsDude __instance, ShipItemBottle ___currentDrink, bool __state, bool __runOriginal)
                => DemandAskPatch.Postfix(__instance, ___currentDrink, __state, __runOriginal);

            /// <summary>
            /// Only the rumor drink feature takes part in the exception; its return value is what
            /// the game sees.
            /// </summary>
            static Exception Finalizer(Exception __exception)
                => RumorDrinkPatch.Finalizer(__exception);
        }

        [HarmonyPatch(typeof(TavernRumorsDude), "OnTriggerEnter")]
        internal static class TavernRumorsDudeOnTriggerEnter
        {
            /// <summary>
            /// Captures the current drink before OnTriggerEnter can change it.
            /// </summary>
            static void Prefix(ShipItemBottle ___currentDrink, out ShipItemBottle __state)
                => RumorRefusedDrinkPatch.Prefix(___currentDrink, out __state);

            /// <summary>
            /// ___currentDrink is taken by reference, so the refused-drink postfix can write the
            /// NPC's field back using the drink captured beforehand.
            /// </summary>
            static void Postfix(TavernRumorsDude __instance, Collider other, ref ShipItemBottle ___currentDrink, ShipItemBottle __state)
            {
                DemandFoodPatch.Postfix(__instance, other);
                RumorRefusedDrinkPatch.Postfix(__instance, ref ___currentDrink, __state);
            }
        }
    }
}
