/*
 * Each test drives a `LogicServer` the way the editor does, by sending tagged messages such as
 * `<<UPDATE LOGIC>>` and `<<START LOGIC>>` and then waiting for the tagged reply or for a line of
 * console output. Every test builds its own server inside `using`, so no logic or palette state
 * carries from one test to the next. `Comp` and `Attr` come from `LogicServer` through `using
 * static`. The tests build components with `Comp`, given a uid, class, input and output counts and
 * optional `from>to` connections, and they read values back from reply attributes with `Attr`.
 */
using System.IO;
using System.Threading;
using Xunit;
using static LogicServer;

// Jobs L1–L14: the Logic server driven as the editor drives it.
public class LogicServerTests
{
    [Fact]
    public void StartLoadsBuiltInAndFolderPluginsAndSetsThemUp()
    {
        using (var s = new LogicServer())
        {
            // Waiting for the load message first means the palette request goes out only after
            // that plug-in is loaded.
            Assert.True(s.OutputShows("Plugin loaded: Ifttt Plugin"));
            s.Send("<<GET COMPONENTS>>");
            string palette = s.WaitFor("<<GET COMPONENTS>>");
            Assert.Contains("ORIGINALUID=\"Ifttt_Base\"", palette);
            Assert.Contains("ORIGINALUID=\"EVE Base\"", palette);
        }
    }

    [Fact]
    public void GetPluginsListsNameAndUid()
    {
        using (var s = new LogicServer())
        {
            s.Send("<<GET PLUGINS>>");
            string answer = s.WaitFor("<<GET PLUGINS>>");
            Assert.Contains("<plugin name=\"Logic Components\" UID=\"Logic Components\" />", answer);
            Assert.Contains("<plugin name=\"EVE Plugin\" UID=\"EVE Plugin\" />", answer);
        }
    }

    [Fact]
    public void GetComponentsAnswersPaletteThenLogic()
    {
        using (var s = new LogicServer())
        {
            // The logic is sent before `GET COMPONENTS`, so the reply can show both parts: the
            // palette comes under `<<GET COMPONENTS>>` and the logic under a separate `<<GET LOGIC
            // COMPONENTS>>` message that holds no palette classes.
            s.Send("<<UPDATE LOGIC>>" + Comp("L", "Lamp", 1, 1));
            s.Send("<<GET COMPONENTS>>");
            Assert.Contains("ORIGINALUID=\"MultiTimer\"", s.WaitFor("<<GET COMPONENTS>>"));
            string logic = s.WaitFor("<<GET LOGIC COMPONENTS>>");
            Assert.Contains("UID=\"L\"", logic);
            Assert.DoesNotContain("MultiTimer", logic);
        }
    }

    [Fact]
    public void UpdateLogicBuildsComponentsFromTheEditorsXml()
    {
        using (var s = new LogicServer())
        {
            // The uid and class are sent in lower case but come back as `MT` and `NOSUCHCLASS`, so
            // both are upper-cased. An unknown class is reported without stopping the rest of the
            // logic.
            s.Send("<<UPDATE LOGIC>>" + Comp("mt", "multitimer", 1, 2) + Comp("X", "NoSuchClass", 0, 0));
            string added = s.WaitFor("<<COMPONENT ADDED>>", "UID=\"MT\"");
            Assert.Contains("NAME=\"OUT2\" UID=\"MT.O2\"", added);
            Assert.True(s.OutputShows("Missing:NOSUCHCLASS"));

            // the configuration a component carries in the editor's XML is handed to it
            s.StartLogic(Comp("S", "Slider_OUT_Only", 0, 1, "S.O1>G.I1"), Comp("G", "Comparator", 2, 1, "G.O1>L.I1").Replace("PARAMETER=\"\"", "PARAMETER=\"\" containedInfo=\">\""), Comp("L", "Lamp", 1, 1));
            s.Info("S", "<x val=\"5\"/>");
            Assert.Equal("True", Attr(s.WaitFor("<<UPDATE COMPONENT>>", "UID=\"L\""), "info"));
        }
    }

    [Fact]
    public void StartLogicWiresConnectionsSoValuesFlow()
    {
        using (var s = new LogicServer())
        {
            s.Send("<<UPDATE LOGIC>>" + Comp("S", "Slider_OUT_Only", 0, 1, "S.O1>L.I1") + Comp("L", "Lamp", 1, 1));
            s.Info("S", "<x val=\"before\"/>");
            // Before `<<START LOGIC>>` no connection carries values, so no Lamp update arrives
            // within 1.5 s and the timed `WaitFor` returns null.
            Assert.Null(s.WaitFor(1500, "<<UPDATE COMPONENT>>", "UID=\"L\""));
            s.Send("<<START LOGIC>>");
            s.Info("S", "<x val=\"after\"/>");
            Assert.Equal("after", Attr(s.WaitFor("<<UPDATE COMPONENT>>", "UID=\"L\""), "info"));
        }
    }

    [Fact]
    public void ALogicSentAgainStillPushesConnectorChanges()
    {
        using (var s = new LogicServer())
        {
            string slider = Comp("S", "Slider_OUT_Only", 0, 1, "S.O1>L.I1");
            s.StartLogic(slider, Comp("L", "Lamp", 1, 1));
            // the editor sends the logic again with the Lamp moved
            s.StartLogic(slider, Comp("L", "Lamp", 1, 1).Replace("X=\"0\" Y=\"0\" SETUPVIEW", "X=\"40\" Y=\"90\" SETUPVIEW"));
            s.Info("S", "<x val=\"7\"/>");
            Assert.Equal("7", Attr(s.WaitFor("<<UPDATE COMPONENT>>", "UID=\"L\""), "info"));
        }
    }

    [Fact]
    public void SaveListLoadAndRefuseNamesLeavingTheFolder()
    {
        using (var s = new LogicServer())
        {
            s.Send("<<UPDATE LOGIC>>" + Comp("S", "Slider_OUT_Only", 0, 1, "S.O1>G.I1") + Comp("F", "Fixed", 0, 1, "F.O1>G.I2")
                + Comp("G", "Comparator", 2, 1, "G.O1>L.I1") + Comp("L", "Lamp", 1, 1));
            // The Comparator's `<` is set through `Config` before saving, so the saved file must
            // carry it for the test after the load.
            s.Config("G", "<");
            s.Send("<<START LOGIC>>");
            // One name is valid and one climbs out of the folder. Only `home` may appear in the
            // file list, and no `escape.rl` may be written beside the server's folder.
            s.Send("<<SAVE AS>><f><c name=\"home\"/><c name=\"../escape\"/></f>");
            s.Send("<<LOAD FILES>>");
            Assert.Contains("<Files name=\"home\" />", s.WaitFor("<<LOAD FILES>>"));
            Assert.True(s.OutputShows("Invalid file name: ../escape"));
            Assert.False(File.Exists(Path.Combine(s.Dir, "..", "escape.rl")));

            s.Send("<<CLEAR LOGIC>>");
            s.Send("<<LOAD>><f><c name=\"home\"/></f>");
            // After `<<CLEAR LOGIC>>` the logic comes back from the file alone. The
            // `COMPONENTSTART` attribute in the load reply shows the connections were restored,
            // and the Lamp turning `True` on -3 shows the wiring and the `<` setting work again.
            Assert.Contains("COMPONENTSTART=\"S\"", s.WaitFor("<<LOAD COMPLETE>>"));
            s.Info("S", "<x val=\"-3\"/>");
            Assert.Equal("True", Attr(s.WaitFor("<<UPDATE COMPONENT>>", "UID=\"L\""), "info"));
        }
    }

    [Fact]
    public void UpdateComponentSetsAPaletteValueOrAddsFromThePalette()
    {
        using (var s = new LogicServer())
        {
            string thermometer = s.PaletteUid("Thermometer");
            // A uid already in the palette only has its value set, and the value comes back as
            // `info`.
            s.Send("<<UPDATE COMPONENT>><c uid=\"" + thermometer + "\" value=\"23\"/>");
            Assert.Equal("23", Attr(s.WaitFor("<<UPDATE COMPONENT>>", thermometer), "info"));

            // A uid that is in neither the palette nor the logic is added from the class named by
            // `originalUID`. Its `update` attribute holds escaped XML whose `val` becomes `info`,
            // and `setupView="true"` comes back as `True`.
            s.Send("<<UPDATE COMPONENT>><c uid=\"NEWLAMP\" originalUID=\"Lamp\" setupView=\"true\" update=\"&lt;x val='TRUE'/&gt;\"/>");
            string added = s.WaitFor("<<COMPONENT ADDED>>", "UID=\"NEWLAMP\"");
            Assert.Equal("TRUE", Attr(added, "info"));
            Assert.Equal("True", Attr(added, "SETUPVIEW"));
        }
    }

    [Fact]
    public void RemoveComponentTakesItOutOfTheLogic()
    {
        using (var s = new LogicServer())
        {
            s.Send("<<UPDATE LOGIC>>" + Comp("A", "Lamp", 1, 1) + Comp("B", "Lamp", 1, 1));
            s.Send("<<REMOVE COMPONENT>><c uid=\"A\"/>");
            s.Send("<<GET COMPONENTS>>");
            string logic = s.WaitFor("<<GET LOGIC COMPONENTS>>");
            Assert.DoesNotContain("UID=\"A\"", logic);
            Assert.Contains("UID=\"B\"", logic);
        }
    }

    [Fact]
    public void ClearLogicEmptiesTheLogicButKeepsThePalette()
    {
        using (var s = new LogicServer())
        {
            s.StartLogic(Comp("A", "Lamp", 1, 1));
            s.Send("<<CLEAR LOGIC>>");
            s.Send("<<GET COMPONENTS>>");
            Assert.Contains("ORIGINALUID=\"Lamp\"", s.WaitFor("<<GET COMPONENTS>>"));
            // With the logic cleared, the reply is exactly an empty `<Logic />`, while the palette
            // still lists its classes.
            Assert.Equal("<<GET LOGIC COMPONENTS>><Logic />", s.WaitFor("<<GET LOGIC COMPONENTS>>"));
        }
    }

    [Fact]
    public void UpdatePluginConfigHandsItToUpdateInfoMakingTheComponentIfMissing()
    {
        using (var s = new LogicServer())
        {
            // No component `TH` exists yet, so the third argument names the class it is made from,
            // and 19 is taken from the text. The second call updates the existing component with
            // 20.5.
            s.Config("TH", "TEMPERATURE x 19", "Thermometer");
            Assert.Equal("19", Attr(s.WaitFor("<<COMPONENT ADDED>>", "UID=\"TH\""), "info"));
            s.Config("TH", "20.5");
            Assert.Equal("20.5", Attr(s.WaitFor("<<UPDATE COMPONENT>>", "UID=\"TH\""), "info"));
        }
    }

    [Fact]
    public void EditorIsToldOfAddedChangedAndRemovedComponents()
    {
        using (var s = new LogicServer())
        {
            s.StartLogic(Comp("S", "Slider_OUT_Only", 0, 1));
            Assert.NotNull(s.WaitFor("<<COMPONENT ADDED>>", "UID=\"S\""));
            s.Info("S", "<x val=\"7\"/>");
            Assert.Equal("7", Attr(s.WaitFor("<<UPDATE COMPONENT>>", "UID=\"S\""), "info"));
            s.Send("<<REMOVE COMPONENT>><c uid=\"S\"/>");
            Assert.NotNull(s.WaitFor("<<REMOVE COMPONENT>>", "UID=\"S\""));
        }
    }

    [Fact]
    public void GetInfoAndGetDataAnswerFromAPluginBase()
    {
        using (var s = new LogicServer())
        {
            // A plug-in base with no saved configuration reports `disabled`, and `GET DATA` with
            // parameter `x` answers with an empty payload.
            string ifttt = s.PaletteUid("Ifttt_Base");
            s.Send("<<GET INFO>><c uid=\"" + ifttt + "\"/>");
            Assert.Contains("\"pluginStatus\":\"disabled\"", s.WaitFor("<<GET INFO>>"));
            s.Send("<<GET DATA>><c uid=\"" + ifttt + "\" parameters=\"x\"/>");
            Assert.Equal("<<GET DATA>>", s.WaitFor("<<GET DATA>>"));
        }
    }

    [Fact]
    public void BadRequestsAreRefusedWithoutStoppingTheServer()
    {
        using (var s = new LogicServer())
        {
            // A cut-off attribute, cut-off logic XML, an empty logic and an unknown uid are sent
            // in turn. The `GET PLUGINS` answer that follows shows the server kept running after
            // all of them, and no null-reference text may reach the output.
            s.Send("<<REMOVE COMPONENT>><c uid=");
            s.Send("<<UPDATE LOGIC>><Component UID=");
            s.Send("<<UPDATE LOGIC>>");
            s.Send("<<GET INFO>><c uid=\"nobody\"/>");
            s.Send("<<GET PLUGINS>>");
            Assert.NotNull(s.WaitFor("<<GET PLUGINS>>"));
            Assert.True(s.OutputShows("Component not found: UID=nobody"));
            Assert.DoesNotContain("Object reference not set", s.Output);
        }
    }
}
