/*
 * Prunes the route search as a post-selection heuristic. For each reached site it counts the kept
 * routes. Once the configured cap is hit, it rejects routes priced too far above the best, or
 * routes that no site on them justifies. Sites flagged "cut" lower a route's priority, and each
 * edge leaving such a site is let through once only. All state sits in the container's
 * collections, so it builds up over every CutOp call on one instance. Min5 is a fixed five-slot
 * min-heap that keeps the largest floats added.
 */
using LessokajiWeaverUtilities.Extensions.PrimitiveType;
using SimpleCore.Library;
using SimpleCore.PropType;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using LessokajiWeaverUtilities.Utilities.MaxValueKeeper;

namespace SimpleCore.Compiler.CoreHeuristics {
    //使用两种视角来限制搜索宽度
    //From A视角，给定目标站点，对于每一个起始站点，最多存留Scene.conf.Search_MaxKeepResult条路线
    //From B视角，对于到达同一个站点的不同路线，若a路线到达每一个站点的花费都比b路线更高，则淘汰a路线
    //由于估价函数的存在，这两种限制不一定是完备的
    class Cut : HeuristicsContainer {
        /// <summary>
        /// Keeps the five largest values seen. The first five fill heap0..heap4 in order; after
        /// that, a heap layout lets each bigger value evict the root. heap0 is the root over heap1
        /// and heap2, and heap1 is over heap3 and heap4.
        /// </summary>
        public struct Min5 : IMaxKeeper<float> {
            float heap0;
            float heap1;
            float heap2;
            float heap3;
            float heap4;
            int size;

            /// <summary>
            /// Slots not yet filled read as 0 while fewer than five values have been added.
            /// </summary>
            public float[] GetArray() {
                return new float[] { heap0, heap1, heap2, heap3, heap4 };
            }

            /// <summary>
            /// Once full, this is the fifth-largest value kept; before that, it is only the first
            /// value added.
            /// </summary>
            public float GetSmallestAmongBiggest => heap0;

            public unsafe void Add(float a) {
                float cache;
                if (size < 5) {
                    //使用指针提高性能
                    fixed (float* p = &heap0) {
                        p[size++] = a;
                        //数组内的数，使用堆排序2-3树的二叉实现
                        if (size == 5) {
                            if (heap1 > heap3) { //maintain aRb < a
                                cache = heap1;
                                heap1 = heap3;
                                heap3 = cache;
                            }
                            if (heap1 > heap4) {
                                cache = heap1;
                                heap1 = heap4;
                                heap4 = cache;
                            }
                            if (heap0 > heap1) { //maintain dec(a.left&b.middle)
                                cache = heap0;
                                heap0 = heap1;
                                heap1 = cache;
                                // The old root now sits at heap1 and sinks below heap3 and heap4.
                                if (heap1 > heap3) (heap1, heap3) = (heap3, heap1);
                                if (heap1 > heap4) (heap1, heap4) = (heap4, heap1);
                            }
                            if (heap0 > heap2) {
                                cache = heap0;
                                heap0 = heap2;
                                heap2 = cache;
                            }
                        }
                    }
                    return;
                }
                // Values not above the root are dropped; a larger one replaces the root and sinks
                // toward the smaller child. Example: heap0..4 = 1,2,3,4,5, add 6: 6 swaps with
                // heap1 (2), then with heap3 (4), leaving heap0 = 2, the smallest of 2..6.
                if (a > heap0) {
                    heap0 = a;
                    //变更后仅可能破坏x0-y01-y02结构，修复之
                    if (heap1 < heap2) {
                        if (heap0 > heap1) {
                            cache = heap1;
                            heap1 = heap0;
                            heap0 = cache;

                            if (heap3 < heap4) {
                                if (heap1 > heap3) {
                                    cache = heap1;
                                    heap1 = heap3;
                                    heap3 = cache;
                                }
                            } else {
                                if (heap1 > heap4) {
                                    cache = heap4;
                                    heap4 = heap1;
                                    heap1 = cache;
                                }
                            }
                        }
                    } else {
                        if (heap0 > heap2) {
                            cache = heap0;
                            heap0 = heap2;
                            heap2 = cache;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Per reached site id: how many routes were kept, their lowest price, and for each site
        /// passed the lowest route price seen.
        /// </summary>
        Dictionary<int, CVisit> ptRestriction = new Dictionary<int, CVisit>();
        //路段限制
        HashSet<(int, int)> cut = new HashSet<(int, int)>();
        /// <summary>
        /// Sites treated as cut points; the edge set above tracks routes leaving them.
        /// </summary>
        HashSet<int> csite = new HashSet<int>();
        /// <summary>
        /// Consulted for the previous site: arriving from a site in this set makes the current site
        /// a cut point.
        /// </summary>
        HashSet<int> filled = new HashSet<int>();
        
        /// <summary>
        /// Returns false to drop the candidate route and true to keep it; stat.previous must be
        /// non-null.
        /// </summary>
        [HeuristicDef(role = HeuristicDef.HType.PostSelect)]
        public bool CutOp(SegmentPlan.SearchStat stat) {
            var siteId = stat.CurrentSite.id;
            // A route over an edge already taken from a cut site is rejected before it is counted
            // or recorded.
            var edge = (stat.previous.CurrentSite.id, siteId);
            if (cut.Contains(edge)) {
                return false;
            }
            if (ptRestriction.TryGetValue(siteId, out CVisit visitor)) {
                // At the cap, a route survives only if it is within PRICE_RANGE of the best price.
                // It must also pass at least one site that is unrecorded or recorded at no lower
                // price. An empty sequence makes All true, so such a route is dropped at the cap.
                if (visitor.visit >= Scene.conf.Search_MaxKeepResult) {
                    if (stat.price > visitor.minPrice + Scene.conf.PRICE_RANGE || stat.sequence.All(v => visitor.site_prices.ContainsKey(v) && visitor.site_prices[v] < stat.price)) {
                        return false;
                    }
                }
                // Counting and recording happen after the cap check, so rejected routes leave no
                // trace.
                visitor.visit++;
                // Stores the whole route's price against each site it passes, keeping the minimum
                // per site.
                foreach (var i in stat.sequence) {
                    if (visitor.site_prices.TryGetValue(i, out var price)) {
                        visitor.site_prices[i] = Math.Min(price, stat.price);
                    } else {
                        visitor.site_prices[i] = stat.price;
                    }
                }
                if (visitor.minPrice > stat.price)
                    visitor.minPrice = stat.price;
            } else {
                // First route to this site; CVisit's constructor already counts it as one visit, and
                // its price is the best so far.
                ptRestriction[siteId] = new CVisit { minPrice = stat.price };
                foreach (var i in stat.sequence) {
                    ptRestriction[siteId].site_prices[i] = stat.price;
                }
            }

            // Marks this site as a cut point and lowers the route's priority.
            if (stat.CurrentSite.fields.ContainsKey("cut") || filled.Contains(stat.previous.CurrentSite.id)) {
                csite.Add(siteId);
                stat.priority--;
            }

            // Only edges leaving a cut site are tracked: the first route over such an edge records
            // it, and later ones are rejected above.
            if (csite.Contains(edge.Item1)) {
                cut.Add(edge);
            }

            return true;
        }

        class CVisit {
            public double minPrice = double.MaxValue;
            public Dictionary<int, double> site_prices;
            public int visit;

            public CVisit() {
                visit = 1;
                site_prices = new Dictionary<int, double>();
            }
        }
    }
}
