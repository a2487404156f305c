using BrivoVel.Application;
using BrivoVel.Server;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace BrivoVel.Tests;

// ChequeAccessOrigin.Program: the menu a cheque screen is opened from (query chequeOrigin) gives its program; a note (type above 10)
// opened from the cheque movements menu is refused, and so is a menu it does not know.
public class ChequeTests
{
    static HttpContext From(string origin) => new DefaultHttpContext { Request = { QueryString = new QueryString("?chequeOrigin=" + origin) } };

    [Fact]
    public void The_origin_menu_gives_the_program_and_refuses_the_other_kind()
    {
        Assert.Equal("4-2-8", ChequeAccessOrigin.Program(From("note-movements"), 12));
        Assert.Throws<ErpAccessDeniedException>(() => ChequeAccessOrigin.Program(From("cheque-movements"), 12));
        Assert.Equal("Çek/senet kaynak menüsü geçersiz.", Assert.Throws<ArgumentException>(() => ChequeAccessOrigin.Program(From("bank"))).Message);
    }

    [Fact]
    public void A_note_sent_to_the_bank_as_collateral_is_expected_in_the_state_the_slip_writes()
    {
        Assert.Equal(ChequeOperationMode.Get(13, 3).NextStatus(true), ChequeMovementStateRules.Expected(13, 3, true, null));
    }
}
