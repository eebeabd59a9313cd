/*
 * Builds a complete demo floor plan in one call. Build creates a document, makes it the current
 * one, and adds the placeable decorations from TemplateBuilder.FullKit first. It then adds the
 * building in layers: walls, doors, windows, stairs, room labels, evacuation paths, placed signs
 * and two dimensions. Every shape goes into doc.Shapes in the order it is created. Wall and Path
 * turn flat coordinate lists into point lists, and S adds one sign.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace EvacPlan
{
    /// <summary>Демо-план этажа с помещениями, дверями, окнами, лестницами,
    /// маршрутами эвакуации и размещёнными знаками.</summary>
    public static class SampleBuilder
    {
        /// <summary>
        /// Reads xy as consecutive x,y pairs; the i+1&lt;xy.Length test drops a trailing unpaired
        /// value, so five numbers give two points.
        /// </summary>
        static WallShape Wall(float t, bool closed, params float[] xy)
        {
            var w = new WallShape { Thickness = t, Closed = closed };
            for (int i=0;i+1<xy.Length;i+=2) w.Points.Add(new PointF(xy[i],xy[i+1]));
            return w;
        }

        /// <summary>
        /// Same pairing as Wall; reserve marks the path as a reserve route rather than a main one.
        /// </summary>
        static PathShape Path(bool reserve, params float[] xy)
        {
            var p = new PathShape { Reserve = reserve };
            for (int i=0;i+1<xy.Length;i+=2) p.Points.Add(new PointF(xy[i],xy[i+1]));
            return p;
        }

        public static PlanDocument Build()
        {
            var doc = new PlanDocument();
            // Assigned before any shape is created, so anything built below that reads
            // PlanDocument.Current gets this document.
            PlanDocument.Current = doc;
            var sh = doc.Shapes;

            // 1) размещаемые детали: оформление, действия, обозначения, подписи
            sh.AddRange(TemplateBuilder.FullKit(doc));

            // 2) этаж: наружные стены и коридор
            float ew=2.6f, iw=1.4f;
            // The closed outer contour spans 360 × 165 units, from 30..390 horizontally and
            // 45..210 vertically.
            sh.Add(Wall(ew, true, 30,45, 390,45, 390,210, 30,210));
            // Together with the next wall this makes a corridor 20 units wide between y=115 and
            // y=135. It splits the floor into an upper strip and a lower strip of rooms.
            sh.Add(Wall(iw, false, 30,115, 390,115));   // верхняя стена коридора
            sh.Add(Wall(iw, false, 30,135, 390,135));   // нижняя стена коридора
            // поперечные перегородки верхней полосы
            foreach (float x in new[]{90f,150f,198f,222f,270f,330f})
                sh.Add(Wall(iw, false, x,45, x,115));
            // Closes the 24-unit bay between the partitions at x=198 and x=222 from above, leaving
            // a hall between y=90 and the corridor.
            sh.Add(Wall(iw, false, 198,90, 222,90));   // перегородка над холлом
            // перегородки нижней полосы
            foreach (float x in new[]{58f,118f,178f,242f,302f,362f})
                sh.Add(Wall(iw, false, x,135, x,210));

            // 3) двери кабинетов верхней полосы в коридор
            foreach (float x in new[]{60f,120f,174f,246f,300f,360f})
            {
                // Each x is the midpoint of an upper room; for example, the partitions at 30 and
                // 90 give 60. Mirror is set for rooms right of the axis x=210, so the two halves
                // open symmetrically. The opening is 0.3 thicker than the wall it sits in.
                sh.Add(new DoorShape { X=x, Y=115, Angle=0, Width=9, WallThickness=iw+0.3f,
                                       Flip=true, Mirror = x>210 });
            }
            // двустворчатая дверь в холл
            sh.Add(new DoorShape { X=210, Y=115, Width=10, WallThickness=iw+0.3f, Double=true,
                                   Flip=true });
            // двери кабинетов нижней полосы в коридор
            foreach (float x in new[]{88f,148f,272f,332f})
                sh.Add(new DoorShape { X=x, Y=135, Angle=0, Width=9, WallThickness=iw+0.3f,
                                       Mirror = x>210 });
            // The lower double door at the building axis is 16 wide and opens into the lobby
            // between the partitions at 178 and 242.
            sh.Add(new DoorShape { X=210, Y=135, Width=16, WallThickness=iw+0.3f, Double=true });
            // выходы на лестницы с концов коридора
            sh.Add(new DoorShape { X=44, Y=135, Width=10, WallThickness=iw+0.3f });
            // The corridor-end doors at x=44 and x=376 lead into the narrow end rooms (30..58 and
            // 362..390), where the stairs are placed.
            sh.Add(new DoorShape { X=376, Y=135, Width=10, WallThickness=iw+0.3f, Mirror=true });
            // наружные двери
            sh.Add(new DoorShape { X=30, Y=190, Angle=90, Width=11, WallThickness=ew+0.3f, Flip=true });
            sh.Add(new DoorShape { X=390, Y=190, Angle=90, Width=11, WallThickness=ew+0.3f,
                                   Flip=false, Mirror=true });
            // The main entrance sits in the bottom outer wall on the axis x=210.
            sh.Add(new DoorShape { X=210, Y=210, Width=18, WallThickness=ew+0.3f, Double=true,
                                   Flip=true });

            // 4) окна
            foreach (float x in new[]{60f,120f,174f,246f,300f,360f})
                sh.Add(new WindowShape { X=x, Y=45, Length=16, WallThickness=ew+0.3f });
            // The windows reuse the door x positions, so each room gets one window centred in its
            // outer wall.
            foreach (float x in new[]{88f,148f,272f,332f})
                sh.Add(new WindowShape { X=x, Y=210, Length=16, WallThickness=ew+0.3f });
            // Side windows sit in the vertical outer walls at y=80, in the upper strip.
            sh.Add(new WindowShape { X=30,  Y=80, Angle=90, Length=16, WallThickness=ew+0.3f });
            sh.Add(new WindowShape { X=390, Y=80, Angle=90, Length=16, WallThickness=ew+0.3f });

            // 5) лестницы
            sh.Add(new StairsShape { X=40, Y=172, Angle=90, Length=48, Width=14, Steps=14 });
            // Mirrors the left stair at x=40 about the axis x=210.
            sh.Add(new StairsShape { X=380,Y=172, Angle=90, Length=48, Width=14, Steps=14 });

            // 6) лифтовые холлы
            sh.Add(new SignShape { Code="LIFT", X=204.5f,Y=102.5f, Size=9, Layer=LayerNames.Design });
            // This and the previous sign sit side by side in the hall above the partition at y=90.
            sh.Add(new SignShape { Code="LIFT", X=215.5f,Y=102.5f, Size=9, Layer=LayerNames.Design });

            // 7) номера помещений (текстом — можно перемещать)
            int n=101;
            foreach (float x in new[]{60f,120f,174f,246f,300f,360f})
                sh.Add(new TextShape { Text="Каб. "+n++, X=x, Y=60, Height=2.4f, Align=TextAlign.По_центру, Color=Color.DimGray });
            n=111;
            foreach (float x in new[]{88f,148f,272f,332f})
                sh.Add(new TextShape { Text="Каб. "+n++, X=x, Y=196, Height=2.4f, Align=TextAlign.По_центру, Color=Color.DimGray });
            // Placed in the lobby, the lower bay between x=178 and x=242.
            sh.Add(new TextShape { Text="Вестибюль", X=224, Y=196, Height=2.4f, Align=TextAlign.По_центру, Color=Color.DimGray });

            // 8) маршруты эвакуации
            sh.Add(Path(false, 200,125, 52,125, 52,190, 22,190));
            // Mirror of the left route, ending outside the right wall at x=398.
            sh.Add(Path(false, 220,125, 368,125, 368,190, 398,190));
            sh.Add(Path(false, 210,125, 210,218));           // через вестибюль к выходу
            // Each upper room's path runs from inside the room (y=80) to just past the corridor
            // wall at y=115.
            foreach (float x in new[]{60f,120f,174f,246f,300f,360f})
                sh.Add(Path(false, x,80, x,121));            // из кабинетов в коридор
            // Lower rooms run upward from y=175 to y=129, past the corridor wall at y=135.
            foreach (float x in new[]{88f,148f,272f,332f})
                sh.Add(Path(false, x,175, x,129));
            // Reserve routes go from the corridor through the end doors at x=44 and x=376 toward
            // the stairs.
            sh.Add(Path(true, 60,129, 44,129, 44,142));      // запасные пути из коридора на лестницы
            sh.Add(Path(true, 360,129, 376,129, 376,142));

            // 9) размещённые знаки
            S(sh,"E01-01", 22, 180, 6);
            S(sh,"E01-02", 398,180, 6);
            S(sh,"E22", 210,205, 4.5f);
            S(sh,"E04", 100,130.5f, 4.5f);
            S(sh,"E03", 320,130.5f, 4.5f);
            // These signs sit just below the upper corridor wall (y=115), at x positions between
            // the room doors.
            foreach (float x in new[]{75f,160f,262f,346f})
                S(sh,"F04", x, 119, 5.5f);
            S(sh,"F02", 106,119, 5.5f); S(sh,"F02", 316,119, 5.5f);
            S(sh,"F10", 134,119, 5.5f); S(sh,"F10", 286,119, 5.5f);
            S(sh,"F05", 232,131, 5.5f);
            S(sh,"F11", 188,131, 5.5f);
            S(sh,"EC01",228,190, 5.5f);
            S(sh,"W08", 352,200, 5.5f);
            S(sh,"ELEC",352,192, 5);
            S(sh,"YAH", 175,127, 5);
            S(sh,"P01", 245,131, 5.5f);

            // 10) размеры: глубина этажа и ширина первого кабинета
            sh.Add(new DimensionShape(new PointF(30,210), new PointF(30,45)){ Offset=6 });
            // Measures the first room's width of 60 along the top wall (30..90).
            sh.Add(new DimensionShape(new PointF(30,45), new PointF(90,45)){ Offset=4 });

            // Assigned after FullKit ran; Approve has already copied the value present at that
            // moment into its text.
            doc.Organization = "ООО «Организация»";
            return doc;
        }

        /// <summary>
        /// Adds the sign to list and also returns it, so a caller can adjust it further; rot
        /// defaults to 0.
        /// </summary>
        static SignShape S(List<Shape> list, string code, float x, float y, float size, float rot=0)
        {
            var s = new SignShape { Code=code, X=x, Y=y, Size=size, Rotation=rot };
            list.Add(s);
            return s;
        }
    }
}
