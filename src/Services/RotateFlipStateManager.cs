/*
 * Precomputes how the four labelled corners of a square centred on the origin end up after each
 * combination of a counterclockwise rotation by 0, 90, 180 or 270 degrees with optional horizontal
 * and vertical mirroring. It then looks commands up from such a corner list. The constructor
 * builds the 16 commands with GetCmd, applies each to a fresh square through FxAll and FxOne, and
 * stores the results in OptResult, which Match scans. Rotation moves point coordinates and keeps
 * names, while the flips keep coordinates and swap names between corners.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using MovieMaker.Infrastructure.Interfaces;
using MovieMaker.Models.Model;

namespace MovieMaker.Bll.Services
{
    /// <summary>
    /// 旋转镜像的状态管理器
    /// </summary>
    public class RotateFlipStateManager : IRotateFlipStateManager
    {
        /// <summary>
        /// Maps each command to its four resulting points, where index i holds the point object
        /// that started as the i-th point of GetOrgState. It is filled only in the constructor and
        /// read only by Match.
        /// </summary>
        private Dictionary<OperationCmd, List<MyPoint>> OptResult = new Dictionary<OperationCmd, List<MyPoint>>();

        public RotateFlipStateManager()
        {
            var listCmd = GetCmd();
            FxAll(listCmd);
        }

        /// <summary>
        /// Produces 4 angles × 4 flip pairs = 16 commands, ordered by angle, then by (FlipH, FlipV)
        /// as (0,0), (0,1), (1,0), (1,1).
        /// </summary>
        private List<OperationCmd> GetCmd()
        {
            var listAngle = new List<short>()
            {
                0,
                90,
                180,
                270
            };
            var listCmd = new List<OperationCmd>();
            foreach (var angle in listAngle)
            {
                var opt1 = new OperationCmd
                {
                    Angle = angle,
                    FlipH = 0,
                    FlipV = 0
                };

                var opt2 = new OperationCmd()
                {
                    Angle = angle,
                    FlipH = 0,
                    FlipV = 1,
                };

                var opt3 = new OperationCmd()
                {
                    Angle = angle,
                    FlipH = 1,
                    FlipV = 0,
                };

                var opt4 = new OperationCmd()
                {
                    Angle = angle,
                    FlipH = 1,
                    FlipV = 1,
                };
                listCmd.Add(opt1);
                listCmd.Add(opt2);
                listCmd.Add(opt3);
                listCmd.Add(opt4);
            }
            return listCmd;
        }

        /// <summary>
        /// With y pointing up, A is bottom-left, B bottom-right, C top-right and D top-left. Every
        /// call builds new objects, which matters because the transforms mutate points in place.
        /// </summary>
        public List<MyPoint> GetOrgState()
        {
            var p1 = new MyPoint(-1, -1, "A");
            var p2 = new MyPoint(1, -1, "B");
            var p3 = new MyPoint(1, 1, "C");
            var p4 = new MyPoint(-1, 1, "D");
            var listP = new List<MyPoint>()
            {
                p1,
                p2,
                p3,
                p4
            };

            return listP;
        }

        private void FxAll(List<OperationCmd> opts)
        {
            foreach (var opt in opts)
            {
                // A fresh square per command keeps one command's rotation and swaps from
                // compounding into the next.
                var listP = GetOrgState();
                FxOne(opt, listP);
            }
        }

        private void FxOne(OperationCmd optionCmd, List<MyPoint> listP)
        {
            // Rotation comes first, so the flips act on the corner positions after rotating.
            RotateUnWishClock(new MyPoint(0, 0, "center"), optionCmd.Angle, listP);
            if (optionCmd.FlipH == 1)
            {
                AddFlipH(listP);
            }
            if (optionCmd.FlipV == 1)
            {
                AddFlipV(listP);
            }
            // Dictionary.Add throws if an equal key is already present.
            OptResult.Add(optionCmd, listP);
        }

        private MyPoint RotateOnePointUnWishClock(MyPoint centerMyPoint, MyPoint p, double angle)
        {
            // Converts degrees to radians.
            var twoPi = angle * Math.PI / 180;
            var cos = Math.Cos(twoPi);
            var sin = Math.Sin(twoPi);
            // The int casts truncate toward zero. For multiples of 90 the tiny floating residues
            // (cos 90° ≈ 6e-17) become 0 and ±1 stays exact. For example, A(-1,-1) rotated by 90
            // gives x = -1·0 − (-1)·1 = 1 and y = -1·1 + (-1)·0 = -1, so A moves to (1,-1).
            var newX = (sbyte)((p.X - centerMyPoint.X) * (int)cos - (p.Y - centerMyPoint.Y) * (int)sin + centerMyPoint.X);
            var newY = (sbyte)((p.X - centerMyPoint.X) * (int)sin + (p.Y - centerMyPoint.Y) * (int)cos + centerMyPoint.Y);
            // Mutates p in place; the returned value is the same object.
            p.X = newX;
            p.Y = newY;
            return p;
        }

        public void RotateUnWishClock(MyPoint centerMyPoint, double angle, List<MyPoint> listP)
        {
            for (int i = 0; i < listP.Count; i++)
            {
                var p1 = listP[i];
                RotateOnePointUnWishClock(centerMyPoint, p1, angle);
            }
        }

        public void AddFlipH(List<MyPoint> listP)
        {
            // Bounding extremes used to pick the four corners, which assumes the points sit at the
            // corners of an axis-aligned rectangle.
            var maxX = listP.Max(p => p.X);
            var maxY = listP.Max(p => p.Y);
            var minX = listP.Min(p => p.X);
            var minY = listP.Min(p => p.Y);

            var p1 = listP.Where(n => n.X == maxX && n.Y == maxY).FirstOrDefault();//右上
            var p2 = listP.Where(n => n.X == maxX && n.Y == minY).FirstOrDefault();//右下
            var p3 = listP.Where(n => n.X == minX && n.Y == maxY).FirstOrDefault();//左上
            var p4 = listP.Where(n => n.X == minX && n.Y == minY).FirstOrDefault();//左下
            // Swaps names between left and right corners at the same height, a left-right mirror;
            // coordinates stay put.
            Swap(p3, p1);
            Swap(p4, p2);
        }

        void Swap(MyPoint p1, MyPoint p2)
        {
            var t = p1.Name;
            p1.Name = p2.Name;
            p2.Name = t;
        }

        /// <summary>
        /// Performs the same swaps as AddFlipH, because a mirror undoes itself.
        /// </summary>
        public void SubFlipH(List<MyPoint> listP)
        {
            var maxX = listP.Max(p => p.X);
            var maxY = listP.Max(p => p.Y);
            var minX = listP.Min(p => p.X);
            var minY = listP.Min(p => p.Y);

            var p1 = listP.Where(n => n.X == maxX && n.Y == maxY).FirstOrDefault();//右上
            var p2 = listP.Where(n => n.X == maxX && n.Y == minY).FirstOrDefault();//右下
            var p3 = listP.Where(n => n.X == minX && n.Y == maxY).FirstOrDefault();//左上
            var p4 = listP.Where(n => n.X == minX && n.Y == minY).FirstOrDefault();//左下
            Swap(p3, p1);
            Swap(p4, p2);
        }

        public void AddFlipV(List<MyPoint> listP)
        {
            var maxX = listP.Max(p => p.X);
            var maxY = listP.Max(p => p.Y);
            var minX = listP.Min(p => p.X);
            var minY = listP.Min(p => p.Y);

            var p1 = listP.Where(n => n.X == maxX && n.Y == maxY).FirstOrDefault();//右上
            var p2 = listP.Where(n => n.X == maxX && n.Y == minY).FirstOrDefault();//右下
            var p3 = listP.Where(n => n.X == minX && n.Y == maxY).FirstOrDefault();//左上
            var p4 = listP.Where(n => n.X == minX && n.Y == minY).FirstOrDefault();//左下
            // Swaps names between top and bottom corners in the same column, a top-bottom mirror.
            Swap(p3, p4);
            Swap(p1, p2);
        }

        /// <summary>
        /// Identical to AddFlipV, since applying the vertical mirror twice restores the names.
        /// </summary>
        public void SubFlipV(List<MyPoint> listP)
        {
            var maxX = listP.Max(p => p.X);
            var maxY = listP.Max(p => p.Y);
            var minX = listP.Min(p => p.X);
            var minY = listP.Min(p => p.Y);

            var p1 = listP.Where(n => n.X == maxX && n.Y == maxY).FirstOrDefault();//右上
            var p2 = listP.Where(n => n.X == maxX && n.Y == minY).FirstOrDefault();//右下
            var p3 = listP.Where(n => n.X == minX && n.Y == maxY).FirstOrDefault();//左上
            var p4 = listP.Where(n => n.X == minX && n.Y == minY).FirstOrDefault();//左下
            Swap(p3, p4);
            Swap(p1, p2);
        }

        public void ToRect(List<MyPoint> listP)
        {
            // Prints the corner names laid out as a text rectangle. A null or empty list prints
            // nothing.
            if (listP == null || listP.Count == 0)
            {
                return;
            }
            var maxX = listP.Max(p => p.X);
            var minX = listP.Min(p => p.X);
            var maxY = listP.Max(p => p.Y);
            var minY = listP.Min(p => p.Y);
            var p1 = listP.Where(n => n.X == minX && n.Y == maxY);//左上
            var p2 = listP.Where(n => n.X == minX && n.Y == minY);//左下
            var p3 = listP.Where(n => n.X == maxX && n.Y == maxY);//右上
            var p4 = listP.Where(n => n.X == maxX && n.Y == minY);//右下
            Console.Write(p1.FirstOrDefault().ToString());
            Console.Write("-----------------");
            Console.WriteLine(p3.FirstOrDefault().ToString());
            Console.Write("|");
            Console.Write("                      ");
            Console.WriteLine("|");
            Console.Write(p2.FirstOrDefault().ToString());
            Console.Write("---------------");
            Console.WriteLine(p4.FirstOrDefault().ToString());
            Console.WriteLine("");
        }

        /// <summary>
        /// 匹配pdf内存里的列表，获取合适的操作指令
        /// 
        /// </summary>
        /// <param name="listP"></param>
        /// <returns></returns>
        public IEnumerable<OperationCmd> Match(List<MyPoint> listP)
        {
            // Needs at least four entries in listP. It compares position by position through
            // MyPoint.Equals and is evaluated lazily on enumeration, yielding every matching
            // command, which may be none or several.
            var result = OptResult.Where(n =>
            n.Value[0].Equals(listP[0])
            && n.Value[1].Equals(listP[1])
            && n.Value[2].Equals(listP[2])
            && n.Value[3].Equals(listP[3])).Select(n => n.Key);
            return result;
        }
    }
}
