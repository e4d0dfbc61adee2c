// Stand-in server: the routes of each program area, one partial file an area.
namespace StandInServer;

public static partial class AreaRoutes
{
    public static void MapAll(WebApplication app, RouteGroupBuilder gf, State state)
    {
        MapUploader(app, gf, state);
        MapPhotos(app, gf, state);
        MapTether(app, gf, state);
        MapPrinting(app, gf, state);
    }

    static partial void MapUploader(WebApplication app, RouteGroupBuilder gf, State state);
    static partial void MapPhotos(WebApplication app, RouteGroupBuilder gf, State state);
    static partial void MapTether(WebApplication app, RouteGroupBuilder gf, State state);
    static partial void MapPrinting(WebApplication app, RouteGroupBuilder gf, State state);
}
