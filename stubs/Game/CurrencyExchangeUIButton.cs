// Stand-in for the game's CurrencyExchangeUIButton: a button of the money changer's booth; its function says what it does and index by how much or which currency.
using System.Runtime.CompilerServices;

public class CurrencyExchangeUIButton : GoPointerButton
{
    public enum Function
    {
        openUI,
        changeBuyAmount,
        changeSellAmount,
        selectBuyCurrency,
        selectSellCurrency,
        confirm,
        close
    }

    private Function function;
    private int index;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnActivate()
    {
        CurrencyExchangeUI ui = CurrencyExchangeUI.instance;
        switch (function)
        {
            case Function.openUI: ui.OpenUI(); break;
            case Function.changeBuyAmount: ui.ChangeBuyAmount(index); break;
            case Function.changeSellAmount: ui.ChangeSellAmount(index); break;
            case Function.selectBuyCurrency: ui.SelectBuyCurrency(index); break;
            case Function.selectSellCurrency: ui.SelectSellCurrency(index); break;
            case Function.confirm: ui.ConfirmExchange(); break;
            case Function.close: ui.CloseUI(); break;
        }
    }
}
